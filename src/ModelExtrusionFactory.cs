/*
 * Turns an inline profile into native sketch contents. Contour checks the profile's own fields,
 * has ModelInlineSketchInitialization validate it as native input, and maps the primitives back
 * to the plane's X and Y as pieces (lines, arcs with a center and signed sweep, a whole circle);
 * it refuses a profile that encloses no area. CreateProfile appends a sketch holding those pieces
 * and a profile of it to a body's history; Outline gives the same contour as a closed polyline.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class ModelExtrusionFactory
{
    /// <summary>One contour piece in plane coordinates; a line has Sweep 0, a circle Sweep 2π and Start = End on its +X side.</summary>
    internal sealed record Piece(string Kind, Point2 Start, Point2 End, Point2 Center, double Radius, double Sweep);

    private static void Need(bool condition, string code, string message, object? details = null)
    { if (!condition) throw new DomainException(code, message, false, details); }

    internal static Piece[] Contour(ModelExtrusionSpec spec, Action cancel)
    {
        var profile = spec.Profile;
        Need(profile is not null && spec.Plane is not null, "INVALID_ARGUMENT", "A model extrusion needs a profile and a plane.");
        DrawingWorkplaneNative.Matrix(spec.Plane!);
        static bool Finite(Point2? p) => p is not null && double.IsFinite(p.X) && double.IsFinite(p.Y);
        Need(profile!.Kind switch
        {
            "circle" => Finite(profile.Center) && double.IsFinite(profile.Radius) && profile.Radius > 0,
            "polygon" => profile.Vertices.Length >= 3 && profile.Vertices.All(p => Finite(p)),
            "polycurve" => profile.Vertices.Length >= 2 && profile.Vertices.All(p => Finite(p)),
            _ => false
        }, "INVALID_ARGUMENT", "profile.kind is circle (center, radius > 0), polygon (three or more vertices) or polycurve (vertices and bulges), with finite coordinates.", new { field = "profile" });
        var input = ModelInlineSketchInitialization.Input(spec, cancel);
        var pieces = input.Geometry.Select(g =>
        {
            var p = g.Points.Select(x => ModelExtrusionGeometry.Local(input.Plane, x).Point).ToArray();
            if (g.Kind == "circle") return new Piece("circle", new(p[0].X + g.Radius, p[0].Y), new(p[0].X + g.Radius, p[0].Y), p[0], g.Radius, 2 * Math.PI);
            if (g.Kind == "line") return new Piece("line", p[0], p[1], p[0], 0, 0);
            // The circle through start, middle and end; the sweep runs counter-clockwise from start
            // to end when the middle lies on that way round, clockwise (negative) otherwise.
            var (a, m, b) = (p[0], p[1], p[2]);
            double d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
            double a2 = a.X * a.X + a.Y * a.Y, m2 = m.X * m.X + m.Y * m.Y, b2 = b.X * b.X + b.Y * b.Y;
            var c = new Point2((a2 * (m.Y - b.Y) + m2 * (b.Y - a.Y) + b2 * (a.Y - m.Y)) / d, (a2 * (b.X - m.X) + m2 * (a.X - b.X) + b2 * (m.X - a.X)) / d);
            double Angle(Point2 q) => Math.Atan2(q.Y - c.Y, q.X - c.X);
            double Ccw(double from, double to) => ((to - from) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
            var sweep = Ccw(Angle(a), Angle(b));
            if (Ccw(Angle(a), Angle(m)) > sweep) sweep -= 2 * Math.PI;
            return new Piece("arc", a, b, c, Math.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y)), sweep);
        }).ToArray();
        Need(pieces.Length == 1 || pieces.All(p => p.Kind != "circle"), "INVALID_GEOMETRY", "A circle is a profile on its own.");
        var size = pieces.Max(p => Math.Max(Math.Abs(p.Start.X), Math.Abs(p.Start.Y)) + p.Radius) + 1;
        for (var i = 0; i < pieces.Length; i++)
        {
            var next = pieces[(i + 1) % pieces.Length].Start;
            Need(Math.Abs(pieces[i].End.X - next.X) + Math.Abs(pieces[i].End.Y - next.Y) <= 1e-9 * size, "INVALID_GEOMETRY", "The profile's curves must form one closed contour.", new { index = i });
        }
        using var outline = Outline(pieces);
        Need(outline.Area > 1e-9 * size * size, "INVALID_GEOMETRY", "The profile encloses no area.", new { field = "profile" });
        return pieces;
    }

    /// <summary>The contour as a closed polyline in plane coordinates (Z 0); a circle is two half-turn arcs.</summary>
    internal static Polyline Outline(Piece[] pieces)
    {
        var outline = new Polyline();
        foreach (var p in pieces)
        {
            outline.AddVertexAt(outline.NumberOfVertices, new Point2d(p.Start.X, p.Start.Y), p.Kind == "circle" ? 1 : Math.Tan(p.Sweep / 4), 0, 0);
            if (p.Kind == "circle") outline.AddVertexAt(outline.NumberOfVertices, new Point2d(2 * p.Center.X - p.Start.X, p.Center.Y), 1, 0, 0);
        }
        outline.Closed = true;
        return outline;
    }

    internal static FeatureDirection Direction(ModelExtrusionSpec spec) => spec.Direction switch
    {
        "forward" => FeatureDirection.Forward,
        "reverse" => FeatureDirection.Reverse,
        "symmetric" => FeatureDirection.Symmetric,
        _ => throw new DomainException("INVALID_ARGUMENT", "direction is forward, reverse or symmetric.", false, new { field = "direction" })
    };

    /// <summary>Appends a sketch of the profile on its plane and a profile of that sketch to the body's history.</summary>
    internal static (PlanarSketch sketch, SketchProfile profile) CreateProfile(Mc3dSolid body, ModelExtrusionSpec section, Action cancel,
        Action<string> trace, Action<PlanarSketch, SketchProfile>? observeConstruction = null)
    {
        var pieces = Contour(section, cancel);
        var (o, x, y) = (section.Plane.Origin, section.Plane.XAxis, section.Plane.YAxis);
        var sketch = body.AddPlanarSketch(new Multicad.Geometry.Plane3d(new(o.X, o.Y, o.Z), new(x.X, x.Y, x.Z), new(y.X, y.Y, y.Z)));
        sketch.Name = "Sketch";
        static Multicad.Geometry.Point3d P(Point2 p) => new(p.X, p.Y, 0);
        foreach (var p in pieces)
        {
            cancel();
            var start = Math.Atan2(p.Start.Y - p.Center.Y, p.Start.X - p.Center.X);
            var id = p.Kind == "line" ? sketch.AddLine(P(p.Start), P(p.End)) : sketch.AddArc(P(p.Center), p.Radius, start, start + p.Sweep);
            Need(!id.IsNull, "MODEL_UPDATE_FAILED", "Native sketch rejected a profile curve.");
        }
        trace("sketch_created");
        var profile = body.AddSketchProfile(sketch.ID) ?? throw new DomainException("MODEL_UPDATE_FAILED", "Native profile was not created.");
        profile.Name = "Profile";
        observeConstruction?.Invoke(sketch, profile);
        trace("profile_created");
        return (sketch, profile);
    }
}
