using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// Smooth polylines: each segment is the arc that leaves its start point along the curve's
/// tangent there (the direction from the previous point to the next) and ends at the next point.
/// </summary>
internal static class CadSmoothPolylineCreator
{
    public static Polyline CreateLocal(SmoothPolylineSpec spec, Action? cancel)
    {
        var p = spec.Points;
        if (p.Length < (spec.Closed ? 3 : 2) || p.Any(x => !double.IsFinite(x.X) || !double.IsFinite(x.Y)) || p.Zip(p.Skip(1)).Any(s => s.First == s.Second))
            throw new DomainException("INVALID_ARGUMENT", "A smooth polyline needs at least two (closed: three) distinct consecutive finite points.");
        var polyline = new Polyline(p.Length);
        for (int i = 0; i < p.Length; i++)
        {
            cancel?.Invoke();
            polyline.AddVertexAt(i, new Point2d(p[i].X, p[i].Y), i < p.Length - 1 || spec.Closed ? Bulge(p, i, spec.Closed) : 0, 0, 0);
        }
        polyline.Closed = spec.Closed;
        return polyline;
    }

    static double Bulge(Point2[] p, int i, bool closed)
    {
        int n = p.Length;
        Point2 At(int k) => closed ? p[((k % n) + n) % n] : p[Math.Clamp(k, 0, n - 1)];
        var (a, b) = (At(i), At(i + 1));
        var (before, after) = (At(i - 1), At(i + 1));
        if (!closed && i == 0) (before, after) = (a, b);
        double tangent = Math.Atan2(after.Y - before.Y, after.X - before.X), chord = Math.Atan2(b.Y - a.Y, b.X - a.X);
        double turn = Math.IEEERemainder(chord - tangent, 2 * Math.PI);
        // The arc tangent to the start direction turns twice the angle between it and the chord.
        return Math.Tan(turn * 2 / 4);
    }

    /// <summary>Reads back the stored polyline: its vertices must be the requested points, and the report measures its joins.</summary>
    public static SmoothPolylineFit VerifyCreated(Polyline polyline, SmoothPolylineSpec spec, int index, Action cancel)
    {
        cancel();
        var through = polyline.NumberOfVertices == spec.Points.Length && polyline.Closed == spec.Closed
            && spec.Points.Select((q, i) => polyline.GetPoint3dAt(i).DistanceTo(DrawingWorkplaneNative.World(spec, q.X, q.Y)) <= 1e-7).All(x => x);
        if (!through) throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created smooth polyline does not pass through the requested points.", false, new { entity_index = index });
        int segments = spec.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
        double worst = 0;
        for (int i = 1; i < (spec.Closed ? segments + 1 : segments); i++)
        {
            var incoming = Direction(polyline, i - 1, 1);
            var outgoing = Direction(polyline, i % segments, 0);
            worst = Math.Max(worst, incoming.GetAngleTo(outgoing));
        }
        return new SmoothPolylineFit(index, polyline.ObjectId.IsNull ? null : polyline.Handle.ToString(), polyline.NumberOfVertices, polyline.Closed, true, worst);
    }

    /// <summary>The direction of segment i at its start (t = 0) or end (t = 1), from a short chord.</summary>
    static Vector3d Direction(Polyline polyline, int segment, double t)
    {
        const double h = 1e-6;
        var (from, to) = t == 0 ? (segment, segment + h) : (segment + 1 - h, segment + 1.0);
        return polyline.GetPointAtParameter(to) - polyline.GetPointAtParameter(from);
    }
}
