/*
 * solid_imprint: imprints a curve on the faces of solids, splitting the faces it crosses. The
 * curve stays as it is. Resolve refuses sources that are not curves and curves whose extents do
 * not reach the solid's, which could not touch any face.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadSolidImprintEditor
{
    /// <summary>
    /// True when at least one operation of the batch is a SolidImprintSpec, whatever other
    /// operation kinds it holds alongside.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is SolidImprintSpec);

    /// <summary>
    /// Axis-aligned box overlap on X, Y and Z, each comparison widened by tolerance, so boxes that
    /// merely share a face still touch: X ranges 0..1 and 1..2 give 0 &lt;= 2 and 1 &lt;= 1.
    /// </summary>
    static bool Touch(Extents3d a, Extents3d b, double tolerance = 1e-9)
        => a.MinPoint.X <= b.MaxPoint.X + tolerance && b.MinPoint.X <= a.MaxPoint.X + tolerance && a.MinPoint.Y <= b.MaxPoint.Y + tolerance
        && b.MinPoint.Y <= a.MaxPoint.Y + tolerance && a.MinPoint.Z <= b.MaxPoint.Z + tolerance && b.MinPoint.Z <= a.MaxPoint.Z + tolerance;

    /// <summary>
    /// Yields one plan per target handle, with Index counting SolidImprintSpec edits only; an edit
    /// naming three solids gives three plans with one index and one curve, which is looked up once
    /// per edit.
    /// </summary>
    static (int Index, Solid3d Solid, Curve Source)[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var space = CadEdits.Space(args, db, tr);
        return CadEdits.Edits<SolidImprintSpec>(args.Operations).SelectMany((edit, index) =>
        {
            var source = CadEdits.Entity<Entity>(db, tr, space, edit.Source, cancel, false);
            CadEdits.Need(source is Curve, "The imprint source must be a curve.", "UNSUPPORTED_ENTITY_TYPE", new { source = edit.Source, type = source.GetType().Name });
            return edit.Handles.Select(handle =>
            {
                var solid = CadEdits.Entity<Solid3d>(db, tr, space, handle, cancel);
                // A box test only: overlapping extents let a plan through even when the curve
                // misses every face of the solid.
                CadEdits.Need(!solid.IsNull && Touch(solid.GeometricExtents, source.GeometricExtents), "The curve does not reach the solid.", "INVALID_GEOMETRY", new { handle, source = edit.Source });
                return (index, solid, (Curve)source);
            });
        }).ToArray();
    }

    /// <summary>
    /// Runs every lookup and check of Resolve and discards the plans; a null cancel becomes a
    /// no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "solid_imprint", (db, tr, started) =>
        {
            // Resolved again inside the write transaction, and started() is invoked only after
            // ToArray has built every plan, so all checks run before the first imprint.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            var changes = plans.Select(plan =>
            {
                job.CheckCancellation();
                var solid = (Solid3d)tr.GetObject(plan.Solid.ObjectId, OpenMode.ForWrite);
                var volume = solid.MassProperties.Volume;
                solid.ImprintEntity(plan.Source);
                // Imprinting only splits faces, so the volume must stay within 1e-9 times max(1,
                // volume): a volume of 500 allows a change of 5e-7, one of 0.2 allows 1e-9.
                CadEdits.Need(Math.Abs(solid.MassProperties.Volume - volume) <= 1e-9 * Math.Max(1, volume), "Imprinting changed the solid's volume.", "NATIVE_GEOMETRY_MISMATCH");
                return new SolidImprintChange(plan.Index, CadEdits.Ref(args, solid.ObjectId), CadEdits.Ref(args, plan.Source.ObjectId));
            }).ToArray();
            return CadEdits.Modified(args, changes.Select(change => change.target)) with { imprint_changes = changes };
        });
}
