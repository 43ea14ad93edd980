/*
 * CadModifier's solid edits: slicing a solid by a plane (CadSolidSlicer), replacing a solid's
 * body by a copy of another's (CadSolidReplacement), and offsetting or shelling a whole solid
 * (CadSolidStockEditor, SolidFinisher). The slice's other side joins the source's space as a new
 * entity; a replacement is planned in Resolve and written alone; offsets and shells bind to the
 * topology token the client read and report the body before and after.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class CadModifier
{
    internal sealed partial record Resolved
    {
        /// <summary>
        /// The replacement plan that ResolveSolids builds and ApplySolid uses. It stays null unless
        /// the request holds a SolidReplacement.
        /// </summary>
        public CadSolidReplacement.Plan? SolidReplacement { get; set; }
        /// <summary>
        /// Gains one entry for each offset or shell edit, in the order the edits are applied, so
        /// that each change can be reported.
        /// </summary>
        public List<SolidStockChange> StockChanges { get; } = [];
    }

    /// <summary>
    /// This runs once without an entity, where ok comes from the spec's own fields, and once for
    /// each target, where ok is true only for an exact Solid3d, so subclasses are refused. For
    /// specs that are not solid edits, ok is left unset. Offsets need a finite, nonzero distance.
    /// Shells need kind "shell", a finite positive size and side "inside" or "outside". Offsets and
    /// shells also need a topology token.
    /// </summary>
    static partial void SolidCheck(EditSpec op, Entity? entity, ref bool? ok)
    {
        // The plane needs six finite numbers and a normal whose squared length exceeds 1e-20. For
        // example, normal (0,0,1e-11) has squared length 1e-22 and is refused.
        if (op is SliceSolidSpec s)
            ok = entity is not null ? entity.GetType() == typeof(Solid3d)
                : new[] { s.PlaneOrigin.X, s.PlaneOrigin.Y, s.PlaneOrigin.Z, s.PlaneNormal.X, s.PlaneNormal.Y, s.PlaneNormal.Z }.All(double.IsFinite)
                  && s.PlaneNormal.X * s.PlaneNormal.X + s.PlaneNormal.Y * s.PlaneNormal.Y + s.PlaneNormal.Z * s.PlaneNormal.Z > 1e-20;
        else if (op is SolidReplacement r)
            ok = entity is not null ? entity.GetType() == typeof(Solid3d) : r.Handles.Length == 1 && !string.IsNullOrWhiteSpace(r.Source);
        else if (op is SolidOffsetEdit o)
            ok = entity is not null ? entity.GetType() == typeof(Solid3d) : double.IsFinite(o.Distance) && o.Distance != 0 && o.TopologyToken != "";
        else if (op is SolidFinishingEditSpec f)
            ok = entity is not null ? entity.GetType() == typeof(Solid3d)
                : f.Kind == "shell" && f.TopologyToken != "" && double.IsFinite(f.Size) && f.Size > 0 && f.ShellSide is "inside" or "outside";
    }

    /// <summary>
    /// Plans a replacement before anything is written, and returns at once when the request has
    /// none.
    /// </summary>
    static partial void ResolveSolids(ModifyArguments args, Resolved resolved, Database db, Transaction tr, Action cancel)
    {
        if (args.Operations.OfType<SolidReplacement>().FirstOrDefault() is not { } edit) return;
        // A replacement must be the only operation in its request. Any other edit alongside it
        // fails with INVALID_OPERATION_ORDER.
        if (args.Operations.Length > 1)
            throw Fail("INVALID_OPERATION_ORDER", "A solid replacement is written alone; send other edits in another request.");
        var source = CadStructureWriter.Find(db, edit.Source);
        // The source must be an exact Solid3d owned directly by the target's space record. A solid
        // inside a block definition or in another space is OUT_OF_SCOPE.
        if (tr.GetObject(source, OpenMode.ForRead) is not Solid3d body || body.GetType() != typeof(Solid3d) || body.OwnerId != resolved.Space)
            throw Fail("OUT_OF_SCOPE", "The replacement source is a top-level native solid of the same space.", new { source = edit.Source });
        // SolidCheck already required exactly one handle, so Handles[0] is the only target.
        resolved.SolidReplacement = CadSolidReplacement.Prepare(edit, db, tr, resolved.Sources[edit.Handles[0]], source, cancel);
    }

    /// <summary>A slice is tried on a detached copy, so a plane that misses the solid is refused before writing.</summary>
    static partial void PreviewSolid(ModifyArguments args, int index, Resolved resolved, Transaction tr, Action cancel)
    {
        if (args.Operations[index] is not SliceSolidSpec spec) return;
        // Each handle is sliced on its own clone. The clone and the cut-off side are disposed at
        // the end of each pass, so nothing reaches the database, and a bad plane throws here
        // before ApplySolid runs.
        foreach (var handle in spec.Handles)
        {
            using var copy = (Solid3d)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead).Clone();
            using var other = CadSolidSlicer.Apply(copy, spec, cancel);
        }
    }

    /// <summary>
    /// Applies one operation to a target that is already open. The slice mapping is set only for
    /// slice edits.
    /// </summary>
    static partial void ApplySolid(ModifyArguments args, int index, Resolved resolved, Entity entity, EntityRef source,
        Transaction tr, List<Entity> created, Action cancel, ref SolidSliceMapping? slice)
    {
        switch (args.Operations[index])
        {
            case SliceSolidSpec spec:
                // The slicer trims the entity in place and returns the other side as a new solid.
                var other = CadSolidSlicer.Apply((Solid3d)entity, spec, cancel);
                created.Add(other);
                ((BlockTableRecord)tr.GetObject(entity.OwnerId, OpenMode.ForWrite)).AppendEntity(other);
                tr.AddNewlyCreatedDBObject(other, true);
                // The new solid's reference is the source's reference with only the handle
                // replaced by the new, normalized handle.
                slice = new SolidSliceMapping(index, source, source, source with { handle = Validation.NormalizeHandle(other.Handle.ToString()) });
                break;
            case SolidReplacement:
                // The null-forgiving access depends on ResolveSolids having run for any request
                // that contains a replacement.
                CadSolidReplacement.Apply(resolved.SolidReplacement!, (Solid3d)entity, tr, cancel, created);
                break;
            case SolidOffsetEdit offset:
                // The offset returns the body before and after, and both go into the reported
                // stock change.
                var (before, after) = CadSolidStockEditor.Offset(offset, (Solid3d)entity, source, cancel);
                resolved.StockChanges.Add(CadSolidStockEditor.OffsetChange(index, offset, source, before, after));
                break;
            case SolidFinishingEditSpec shell:
                // The body is measured before shelling so that the change can report both states.
                var start = CadSolidStockEditor.Measure((Solid3d)entity, cancel);
                // The shell edit runs as a shell_copy finishing spec on the target itself. It
                // carries the edit's token, subentities, size and side.
                var copy = new SolidFinishingCopySpec { SourceHandle = source.handle, Kind = "shell_copy", TopologyToken = shell.TopologyToken,
                    Subentities = shell.Subentities, Size = shell.Size, ShellSide = shell.ShellSide };
                var end = SolidFinisher.Apply(copy, (Solid3d)entity, source, false, cancel);
                resolved.StockChanges.Add(CadSolidStockEditor.ShellChange(index, shell, source, start, end));
                break;
        }
    }
}
