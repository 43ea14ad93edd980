/*
 * drawing_circle: moves circles to a new center and gives them a new radius in one transaction.
 * Resolve checks the values and that every target is a circle top-level in the target space on an
 * unlocked layer; Execute writes them and reads the circle back through its evaluated points.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class DrawingCircleWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is DrawingCircleEdit);

    /// <summary>
    /// Validates every drawing_circle edit and resolves each of its handles to a Circle in the
    /// target space, giving one plan per edit and handle; Index is the edit's position in the
    /// sequence Edits returns.
    /// </summary>
    static (int Index, DrawingCircleEdit Edit, Circle Circle)[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var space = CadEdits.Space(args, db, tr);
        return CadEdits.Edits<DrawingCircleEdit>(args.Operations).SelectMany((edit, index) =>
        {
            CadEdits.Need(edit.Center is not null || edit.Radius is not null, "drawing_circle needs center or radius.");
            // A null radius passes because the radius is then left unchanged; a given radius must
            // be finite and above 1e-9, so 0, NaN and infinity are refused.
            CadEdits.Need(edit.Radius is null || double.IsFinite(edit.Radius.Value) && edit.Radius > 1e-9, "radius must be a positive finite length.", "INVALID_GEOMETRY");
            // Summing the components is one finiteness test: a NaN or infinite component makes the
            // sum non-finite, for example (1, NaN, 0) sums to NaN.
            CadEdits.Need(edit.Center is null || double.IsFinite(edit.Center.X + edit.Center.Y + edit.Center.Z), "center must be finite.", "INVALID_GEOMETRY");
            return edit.Handles.Select(handle => (index, edit, CadEdits.Entity<Circle>(db, tr, space, handle, cancel)));
        }).ToArray();
    }

    /// <summary>
    /// Runs the same validation as Execute without writing and discards the plans; cancel falls
    /// back to a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "drawing_circle", (db, tr, started) =>
        {
            // Resolving again inside the write transaction re-checks the targets against the
            // current database instead of relying on Preflight.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            // started() is called only after every plan resolved, so any validation failure
            // happens before it.
            started();
            var changes = plans.Select(plan =>
            {
                job.CheckCancellation();
                // Resolve opened the circle for read; it is reopened here for write.
                var circle = (Circle)tr.GetObject(plan.Circle.ObjectId, OpenMode.ForWrite);
                if (plan.Edit.Center is { } c) circle.Center = new Point3d(c.X, c.Y, c.Z);
                if (plan.Edit.Radius is { } r) circle.Radius = r;
                // Every evaluated point must lie at the radius from the center.
                CadEdits.Need(Enumerable.Range(0, 4).All(i => Math.Abs(circle.PointAt(i * Math.PI / 2).DistanceTo(circle.Center) - circle.Radius) <= 1e-9)
                    && (plan.Edit.Center is null || circle.Center.DistanceTo(new Point3d(plan.Edit.Center.X, plan.Edit.Center.Y, plan.Edit.Center.Z)) <= 1e-9)
                    && (plan.Edit.Radius is null || Math.Abs(circle.Radius - plan.Edit.Radius.Value) <= 1e-9), "The circle did not keep the requested center and radius.", "NATIVE_GEOMETRY_MISMATCH");
                // The label follows what the edit named: "radius" alone, "center" alone, or
                // "center_radius" for both; Resolve ensures at least one is set.
                return new DrawingCircleChange(plan.Index, CadEdits.Ref(args, circle.ObjectId), plan.Edit.Center is null ? "radius" : plan.Edit.Radius is null ? "center" : "center_radius");
            }).ToArray();
            // The modified result lists each target circle and carries the per-circle changes
            // alongside.
            return CadEdits.Modified(args, changes.Select(change => change.target)) with { drawing_circle_changes = changes };
        });
}
