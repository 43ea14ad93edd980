/*
 * Finds the closed regions of a sketch and lets a profile choose which of them it takes. Regions
 * projects every sketch item into the sketch plane and keeps a piece that closes by itself as a
 * region. It chains the remaining pieces end to end into loops and gets each area by summing
 * signed sweeps. Read wraps this for each profile, adding a token over the regions and open chains
 * and the indexes of the regions the profile already takes. Resolve accepts indexes only against a
 * fresh Read whose token matches the caller's; it maps the indexes back to sketch elements, and
 * Apply sets them and reads them back.
 */
using Multicad.Geometry;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using Region = NanoCADBridge.ModelProfileRegionsRead.Region;

namespace NanoCADBridge;

/// <summary>Sets which regions of its sketch a profile takes (set_model_profile_regions); its read half finds the regions.</summary>
internal static class ModelProfileRegionsWriter
{
    /// <summary>
    /// Loops holds one list of sketch element ids per requested region, in the order of
    /// edit.Regions.
    /// </summary>
    sealed record Plan(SketchProfile Profile, List<List<Multicad.McObjectId>> Loops);

    internal static bool Handles(NanoCAD.Contracts.ModifyArguments args) => args.Operations.Any(e => e is SetModelProfileRegionsEdit);

    /// <summary>The token must be current; each index names one distinct region of the read.</summary>
    static Plan Resolve(SetModelProfileRegionsEdit edit, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel, string bridge)
    {
        var read = Read(edit.Handles[0], [edit.ProfileId], new Arguments(), state, tx, cancel)[0];
        // The token is recomputed from the sketch's current regions and open chains. A caller
        // holding a token from other regions is refused, so its indexes cannot land on different
        // loops.
        ModelHistoryWrite.Need(read.regions_token == edit.RegionsToken, "PRECONDITION_FAILED", "Read the profile's current regions_token first.", new { profile_id = edit.ProfileId });
        // For example, with 3 regions, [0, 2] passes, while [2, 2] (duplicate), [3] (out of range)
        // and [] (empty) are all refused.
        ModelHistoryWrite.Need(edit.Regions.Length > 0 && edit.Regions.Distinct().Count() == edit.Regions.Length && edit.Regions.All(i => i >= 0 && i < read.regions.Length),
            "INVALID_ARGUMENT", "regions lists distinct indexes of the profile's regions.", new { region_count = read.regions.Length });
        var (profile, sketch) = ModelProfileElementsWriter.Profile(body, edit.ProfileId, cancel);
        var elements = sketch.GetContainingObjects(true, false, false);
        // Element ids are matched back by their string form, which is the same form Regions used
        // to name them.
        return new(profile, edit.Regions.Select(i => read.regions[i].element_ids.Select(id => elements.First(x => x.ToString() == id)).ToList()).ToList());
    }

    internal static void Preflight(NanoCAD.Contracts.ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
        => ModelHistoryWrite.Preflight<SetModelProfileRegionsEdit, Plan>(args, state, tx, cancel, Resolve);

    static object Apply(Plan plan, int index, NanoCAD.Contracts.EntityRef body, Transaction tx)
    {
        // The read-back compares the profile's regions with the requested loops pairwise in order,
        // as sets. Element order within a loop does not matter, but region order does.
        ModelHistoryWrite.Need(plan.Profile.SetRegions(plan.Loops) && plan.Profile.GetRegions().Select(r => r.ToHashSet()).Zip(plan.Loops).All(p => p.First.SetEquals(p.Second)),
            "MODEL_UPDATE_FAILED", "The profile does not take the requested regions.", new { index });
        return new ModelFeatureMapping(index, body, plan.Profile.ID.ToString(), "set_model_profile_regions");
    }

    internal static NanoCAD.Contracts.Result Execute(NanoCAD.Contracts.ModifyArguments args, DocumentState state, NanoCAD.Ipc.WriteJob job, NanoCAD.Contracts.ReadContext context, NanoCAD.Ipc.JsonLog log)
        => ModelHistoryWrite.Run<SetModelProfileRegionsEdit, Plan>(args, state, job, context, log, Resolve, Apply,
            (receipt, changes) => receipt with { feature_mappings = changes.Cast<ModelFeatureMapping>().ToArray() });

    /// <summary>Each id must name a profile in the body's current history (OUT_OF_SCOPE otherwise) whose sketch is a sketch of that body.</summary>
    internal static ModelProfileRegionsRead[] Read(string handle, string[] ids, Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var body = ModelProfileDiscovery.Body(handle, state, tx);
        var budget = new ModelInventoryBudget(cancel);
        return ids.Select(id =>
        {
            var (profile, sketch) = ModelProfileElementsWriter.Profile(body, id, cancel);
            var (regions, open, complete) = Regions(sketch, cancel);
            // Each region the profile already takes becomes a set of element id strings, so it can
            // be matched against a computed region whatever the element order.
            var taken = profile.GetRegions().Select(r => r.Select(x => x.ToString()).ToHashSet()).ToArray();
            var read = new ModelProfileRegionsRead(profile.ID.ToString(), sketch.ID.ToString(), regions, open, complete,
                ModelSketchConstraintObservation.Read(body, sketch, cancel), ModelProfileDiscovery.Token(new { regions, open }),
                regions.Select((r, i) => taken.Any(t => t.SetEquals(r.element_ids)) ? i : -1).Where(i => i >= 0).ToArray());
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
        // The plane is disposed when Regions returns. Flat gives coordinates along DirU and DirV
        // of a vector measured from the plane origin.
        using var plane = sketch.Plane;
        (double X, double Y) Flat(Vector3d v) => (v.DotProduct(plane.DirU), v.DotProduct(plane.DirV));
        // Twice the signed area a curve sweeps about the sketch origin, traversed from start to end.
        double Twice(Curve3d curve)
        {
            // For a straight piece, twice the swept area is the cross product of its projected
            // ends. For example, p = (1, 0) and q = (0, 1) give 1, a triangle of area 0.5 at the
            // origin.
            var (p, q) = (Flat(curve.StartPoint - plane.Origin), Flat(curve.EndPoint - plane.Origin));
            if (curve is not CircArc3d arc) return p.X * q.Y - q.X * p.Y;
            // The arc is parametrised as c + r(a cos θ + b sin θ), with b = normal × reference,
            // and its twice-area is integrated in closed form. For a full unit circle at the
            // origin, a = (1, 0), b = (0, 1) and sweep 2π give 2π, so the area is π.
            var (c, a, b, r) = (Flat(arc.Center - plane.Origin), Flat(arc.RefVector), Flat(arc.Normal.CrossProduct(arc.RefVector)), arc.Radius);
            double dc = Math.Cos(arc.EndAng) - Math.Cos(arc.StartAng), ds = Math.Sin(arc.EndAng) - Math.Sin(arc.StartAng);
            return c.X * r * (a.Y * dc + b.Y * ds) - c.Y * r * (a.X * dc + b.X * ds) + r * r * (a.X * b.Y - a.Y * b.X) * (arc.EndAng - arc.StartAng);
        }
        var complete = true;
        var pieces = new List<(string Id, (double X, double Y) Start, (double X, double Y) End, double Twice)>();
        var regions = new List<Region>();
        // Items are visited in ordinal key order so that the same sketch yields the same region
        // order, indexes and token on every read.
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
            // A missing geometry, an unhandled kind or an unhandled polyline segment marks the
            // result incomplete, and that item is left out of both regions and chains.
            if (curves is not { Length: > 0 } || curves.Any(c => c is null)) { complete = false; continue; }
            // A piece runs from its first curve's start to its last curve's end and carries the
            // sum of its curves' twice-areas.
            var piece = (key.ToString(), Flat(curves[0]!.StartPoint - plane.Origin), Flat(curves[^1]!.EndPoint - plane.Origin), curves.Sum(c => Twice(c!)));
            // A closed polyline, or any piece whose ends meet, is a region by itself with area
            // |twice| / 2.
            if (value!.Polyline?.IsClosed() == true || Near(piece.Item2, piece.Item3)) regions.Add(new([piece.Item1], Math.Abs(piece.Item4) / 2));
            else pieces.Add(piece);
        }
        var open = new List<string[]>();
        while (pieces.Count > 0)
        {
            cancel();
            // Each chain starts from the first remaining piece, which is removed, and grows from
            // its current end.
            var (first, end, twice) = (pieces[0].Start, pieces[0].End, pieces[0].Twice);
            var chain = new List<string> { pieces[0].Id };
            pieces.RemoveAt(0);
            // The next piece is any piece with either end at the chain's end. The loop stops when
            // the chain is back at its start or no piece touches.
            while (!Near(first, end) && pieces.FindIndex(p => Near(p.Start, end) || Near(p.End, end)) is var next and >= 0)
            {
                var piece = pieces[next];
                pieces.RemoveAt(next);
                var forward = Near(piece.Start, end);
                (end, twice) = (forward ? piece.End : piece.Start, twice + (forward ? piece.Twice : -piece.Twice));
                chain.Add(piece.Id);
            }
            // A chain that returns to its first point is a region; otherwise its ids are listed as
            // an open chain.
            if (Near(first, end)) regions.Add(new(chain.ToArray(), Math.Abs(twice) / 2)); else open.Add(chain.ToArray());
        }
        // The result is complete only when no item was skipped and no chain stayed open.
        return (regions.ToArray(), open.ToArray(), complete && open.Count == 0);
    }

    /// <summary>
    /// Two points match when their summed axis differences are within 1e-8 times (1 + |a.X| +
    /// |a.Y|). For example, near (1000, 0) the allowed difference is about 1.0e-5.
    /// </summary>
    static bool Near((double X, double Y) a, (double X, double Y) b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) <= 1e-8 * (1 + Math.Abs(a.X) + Math.Abs(a.Y));
}
