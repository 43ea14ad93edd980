using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using Region = NanoCADBridge.ModelProfileRegionsRead350.Region;

namespace NanoCADBridge;

/// <summary>Sets which regions of its sketch a profile takes (set_model_profile_regions); its read half finds the regions.</summary>
internal static class ModelProfileRegionsWriter350
{
    /// <summary>Each id must name a profile in the body's current history (OUT_OF_SCOPE otherwise) whose sketch is a sketch of that body.</summary>
    internal static ModelProfileRegionsRead350[] Read(string handle, string[] ids, Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var body = ModelProfileDiscovery348.Body(handle, state, tx);
        var budget = new ModelInventoryBudget(cancel);
        return ids.Select(id =>
        {
            var (profile, sketch) = ModelProfileElementsWriter358.Profile(body, id, cancel);
            var (regions, open, complete) = Regions(sketch, cancel);
            var read = new ModelProfileRegionsRead350(profile.ID.ToString(), sketch.ID.ToString(), regions, open, complete,
                ModelSketchConstraintObservation353.Read(body, sketch, cancel), ModelProfileDiscovery348.Token(new { regions, open }));
            budget.Add(read);
            return read;
        }).ToArray();
    }

    /// <summary>
    /// Closed loops of the sketch's curves in the sketch plane: a closed polyline or full circle is a
    /// loop by itself; other curves are chained end to start (either way round) until the chain closes.
    /// Chains that do not close are open; a curve of a kind not sampled here makes the result incomplete.
    /// </summary>
    internal static (Region[] Regions, string[][] Open, bool Complete) Regions(PlanarSketch sketch, Action cancel)
    {
        using var plane = sketch.Plane;
        (double X, double Y) Flat(Point3d p) => ((p - plane.Origin).DotProduct(plane.DirU), (p - plane.Origin).DotProduct(plane.DirV));
        var complete = true;
        var pieces = new List<(string Id, List<(double X, double Y)> Points)>();
        var regions = new List<Region>();
        foreach (var (key, value) in sketch.GetAllItemsGeometry().OrderBy(p => p.Key.ToString(), StringComparer.Ordinal))
        {
            cancel();
            var curves = value?.GeometryType switch
            {
                EntityGeometryType.Line => new Curve3d?[] { value.LineSeg },
                EntityGeometryType.CircArc => [value.CircArc],
                EntityGeometryType.Polyline when value.Polyline is { } polyline => Enumerable.Range(0, polyline.Segments.Count).Select(i => polyline.Segments.SegType((uint)i) switch
                {
                    SegPlType.Line => (Curve3d?)polyline.Segments.GetLineSegAt((uint)i),
                    SegPlType.Arc => polyline.Segments.GetArcSegAt((uint)i),
                    _ => null
                }).ToArray(),
                _ => null
            };
            if (curves is not { Length: > 0 } || curves.Any(c => c is null)) { complete = false; continue; }
            var points = curves.SelectMany((c, i) => Sample(c!).Skip(i == 0 ? 0 : 1)).Select(Flat).ToList();
            if (value!.Polyline?.IsClosed() == true || Near(points[0], points[^1])) regions.Add(new([key.ToString()], Area(points)));
            else pieces.Add((key.ToString(), points));
        }
        var open = new List<string[]>();
        while (pieces.Count > 0)
        {
            cancel();
            var chain = new List<string> { pieces[0].Id };
            var points = new List<(double X, double Y)>(pieces[0].Points);
            pieces.RemoveAt(0);
            while (!Near(points[0], points[^1]) && pieces.FindIndex(p => Near(p.Points[0], points[^1]) || Near(p.Points[^1], points[^1])) is var next and >= 0)
            {
                var piece = pieces[next];
                pieces.RemoveAt(next);
                points.AddRange((Near(piece.Points[0], points[^1]) ? piece.Points : Enumerable.Reverse(piece.Points)).Skip(1));
                chain.Add(piece.Id);
            }
            if (Near(points[0], points[^1])) regions.Add(new(chain.ToArray(), Area(points))); else open.Add(chain.ToArray());
        }
        return (regions.ToArray(), open.ToArray(), complete && open.Count == 0);
    }

    static bool Near((double X, double Y) a, (double X, double Y) b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) <= 1e-8 * (1 + Math.Abs(a.X) + Math.Abs(a.Y));

    /// <summary>A line's two ends; an arc at steps of at most π/32.</summary>
    static IEnumerable<Point3d> Sample(Curve3d curve)
    {
        if (curve is not CircArc3d arc) return [curve.StartPoint, curve.EndPoint];
        var sweep = arc.EndAng - arc.StartAng;
        var steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 32)));
        var side = arc.Normal.CrossProduct(arc.RefVector);
        return Enumerable.Range(0, steps + 1).Select(i => arc.StartAng + sweep * i / steps)
            .Select(t => arc.Center + (arc.RefVector * Math.Cos(t) + side * Math.Sin(t)) * arc.Radius);
    }

    /// <summary>The enclosed area of a closed point loop (shoelace).</summary>
    static double Area(List<(double X, double Y)> points) =>
        Math.Abs(points.Zip(points.Skip(1).Append(points[0]), (a, b) => a.X * b.Y - b.X * a.Y).Sum()) / 2;
}
