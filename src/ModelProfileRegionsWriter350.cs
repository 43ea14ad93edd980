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
    /// Chains that do not close are open; a curve of a kind not handled here makes the result incomplete.
    /// Areas are exact for lines and circular arcs (Green's theorem).
    /// </summary>
    internal static (Region[] Regions, string[][] Open, bool Complete) Regions(PlanarSketch sketch, Action cancel)
    {
        using var plane = sketch.Plane;
        (double X, double Y) Flat(Vector3d v) => (v.DotProduct(plane.DirU), v.DotProduct(plane.DirV));
        // Twice the signed area a curve sweeps about the sketch origin, traversed from start to end.
        double Twice(Curve3d curve)
        {
            var (p, q) = (Flat(curve.StartPoint - plane.Origin), Flat(curve.EndPoint - plane.Origin));
            if (curve is not CircArc3d arc) return p.X * q.Y - q.X * p.Y;
            var (c, a, b, r) = (Flat(arc.Center - plane.Origin), Flat(arc.RefVector), Flat(arc.Normal.CrossProduct(arc.RefVector)), arc.Radius);
            double dc = Math.Cos(arc.EndAng) - Math.Cos(arc.StartAng), ds = Math.Sin(arc.EndAng) - Math.Sin(arc.StartAng);
            return c.X * r * (a.Y * dc + b.Y * ds) - c.Y * r * (a.X * dc + b.X * ds) + r * r * (a.X * b.Y - a.Y * b.X) * (arc.EndAng - arc.StartAng);
        }
        var complete = true;
        var pieces = new List<(string Id, (double X, double Y) Start, (double X, double Y) End, double Twice)>();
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
            var piece = (key.ToString(), Flat(curves[0]!.StartPoint - plane.Origin), Flat(curves[^1]!.EndPoint - plane.Origin), curves.Sum(c => Twice(c!)));
            if (value!.Polyline?.IsClosed() == true || Near(piece.Item2, piece.Item3)) regions.Add(new([piece.Item1], Math.Abs(piece.Item4) / 2));
            else pieces.Add(piece);
        }
        var open = new List<string[]>();
        while (pieces.Count > 0)
        {
            cancel();
            var (first, end, twice) = (pieces[0].Start, pieces[0].End, pieces[0].Twice);
            var chain = new List<string> { pieces[0].Id };
            pieces.RemoveAt(0);
            while (!Near(first, end) && pieces.FindIndex(p => Near(p.Start, end) || Near(p.End, end)) is var next and >= 0)
            {
                var piece = pieces[next];
                pieces.RemoveAt(next);
                var forward = Near(piece.Start, end);
                (end, twice) = (forward ? piece.End : piece.Start, twice + (forward ? piece.Twice : -piece.Twice));
                chain.Add(piece.Id);
            }
            if (Near(first, end)) regions.Add(new(chain.ToArray(), Math.Abs(twice) / 2)); else open.Add(chain.ToArray());
        }
        return (regions.ToArray(), open.ToArray(), complete && open.Count == 0);
    }

    static bool Near((double X, double Y) a, (double X, double Y) b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) <= 1e-8 * (1 + Math.Abs(a.X) + Math.Abs(a.Y));
}
