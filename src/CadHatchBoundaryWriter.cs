/*
 * hatch_boundary: replaces a hatch's loops with one loop per closed curve, the first the outer
 * loop. An associative hatch stays associative: it leaves its old curves and follows the new ones.
 * Resolve refuses open curves, curves outside the hatch's space and curves off its plane.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Handles is true as soon as any operation of the batch is a HatchBoundaryEdit, whatever the other
/// operations are.
/// </summary>
internal static class CadHatchBoundaryWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is HatchBoundaryEdit);

    /// <summary>
    /// Builds one plan per hatch handle of each edit: the hatch, the curves it follows now, and the
    /// new loop curves in requested order. It only reads, and Preflight and Execute both run it, so
    /// both apply the same checks.
    /// </summary>
    static (Hatch Hatch, ObjectId[] Old, ObjectId[] Loops)[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var space = CadEdits.Space(args, db, tr);
        return CadEdits.Edits<HatchBoundaryEdit>(args.Operations).SelectMany(edit =>
        {
            // Refuses an empty list and repeated handles, ignoring case. For example, ["1A", "1a"]
            // has one distinct entry against a length of 2, so it fails.
            CadEdits.Need(edit.BoundaryHandles.Length > 0 && edit.BoundaryHandles.Distinct(StringComparer.OrdinalIgnoreCase).Count() == edit.BoundaryHandles.Length, "boundary_handles must list distinct closed curves.");
            return edit.Handles.Select(handle =>
            {
                // Every hatch handle of the edit gets the whole boundary list, so one set of
                // curves can bound several hatches.
                var hatch = CadEdits.Entity<Hatch>(db, tr, space, handle, cancel);
                var loops = edit.BoundaryHandles.Select(source =>
                {
                    var curve = CadEdits.Entity<Curve>(db, tr, space, source, cancel, hatch.Associative);
                    // Planar alone is not enough, so the next check also ties each curve to the
                    // hatch plane. Other curves are sampled at 9 parameters, start + span*i/8: a
                    // span of 0 to 4 gives 0, 0.5, … 4. Each sample must sit within 1e-7 of
                    // Elevation along the hatch normal.
                    CadEdits.Need(curve.Closed && curve.IsPlanar, "Every boundary curve must be closed and planar.", "UNSUPPORTED_HATCH_BOUNDARY", new { source });
                    // Curves without a plane of their own (lines, splines) are checked by their points.
                    CadEdits.Need(curve is Polyline or Circle or Ellipse ? curve.Normal.IsParallelTo(hatch.Normal) : Enumerable.Range(0, 9).Select(i => curve.PointAt(curve.StartParam + (curve.EndParam - curve.StartParam) * i / 8)).Select(p => p.TransformBy(Teigha.Geometry.Matrix3d.WorldToPlane(hatch.Normal)).Z).All(z => Math.Abs(z - hatch.Elevation) <= 1e-7),
                        "Boundary curves must lie in the hatch's plane.", "UNSUPPORTED_HATCH_BOUNDARY", new { source });
                    return curve.ObjectId;
                }).ToArray();
                // This snapshot of the curves the hatch follows is taken before any loop changes;
                // Execute detaches the hatch from exactly these.
                using var old = hatch.GetAssociatedObjectIds();
                return (hatch, old.ToArray(), loops);
            });
        }).ToArray();
    }

    /// <summary>
    /// The plans are thrown away; only a refusal matters. A missing cancel becomes a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "hatch_boundary", (db, tr, started) =>
        {
            // Resolving again inside the write transaction checks the drawing as it is now.
            // started runs only after every plan resolved, so a refusal comes first.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            foreach (var (target, old, loops) in plans)
            {
                job.CheckCancellation();
                var hatch = (Hatch)tr.GetObject(target.ObjectId, OpenMode.ForWrite);
                // Takes the hatch off each old curve's persistent reactors, so those curves stop
                // driving it once their loops are gone.
                foreach (var id in old) tr.GetObject(id, OpenMode.ForWrite).RemovePersistentReactor(hatch.ObjectId);
                while (hatch.NumberOfLoops > 0) hatch.RemoveLoopAt(hatch.NumberOfLoops - 1);
                // Loop 0 is External and the rest are Default. Three curves give External,
                // Default, Default, each curve as its own one-element loop.
                for (int i = 0; i < loops.Length; i++)
                {
                    // An associative hatch will follow this curve, so the curve is opened for
                    // write in this transaction first.
                    if (hatch.Associative) tr.GetObject(loops[i], OpenMode.ForWrite);
                    using var ids = new ObjectIdCollection([loops[i]]);
                    hatch.AppendLoop(i == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default, ids);
                }
                hatch.EvaluateHatch(true);
                using var followed = hatch.GetAssociatedObjectIds();
                // Checks the loop count, whether an associative hatch follows exactly the new
                // curves (as a set, so order is ignored), and whether the hatch evaluated.
                CadEdits.Need(hatch.NumberOfLoops == loops.Length && (!hatch.Associative || followed.ToHashSet().SetEquals(loops)) && hatch.Evaluated,
                    "The hatch did not take the requested boundary.", "NATIVE_HATCH_MISMATCH");
            }
            // For each plan the receipt lists the hatch, then its old curves, then the new curves
            // when associative. One old curve and two new ones give hatch, old, new, new.
            return CadEdits.Modified(args, plans.SelectMany(plan => plan.Old.Concat(plan.Hatch.Associative ? plan.Loops : []).Prepend(plan.Hatch.ObjectId)).Select(id => CadEdits.Ref(args, id)));
        });
}
