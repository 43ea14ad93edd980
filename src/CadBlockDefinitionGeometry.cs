/*
 * block_definition_geometry: transforms every member of a block definition about its base point
 * (scale, then rotation about Z, then move), so every reference to the block shows the new shape.
 * Resolve tries the transform on a copy of each member first, so a member that cannot take it is
 * refused before anything is written; Execute checks each member's extents against that copy.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadBlockDefinitionGeometry
{
    /// <summary>
    /// True when any edit of the batch transforms a block definition.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Any(edit => edit is BlockDefinitionGeometryEdit);

    /// <summary>
    /// Each plan keeps the position of its edit among the block_definition_geometry edits, and
    /// StructureChange reports that position.
    /// </summary>
    static (int Index, BlockDefinitionGeometryEdit Edit, BlockTableRecord Block, Matrix3d Transform, (ObjectId Id, Extents3d? Expected)[] Members)[] Resolve(StructureWriteArguments args, Database db, Transaction tr, Action cancel)
        => CadEdits.Edits<BlockDefinitionGeometryEdit>(args.Operations).Select((edit, index) =>
        {
            // A missing move is the zero vector, so a scale or rotation on its own still passes
            // the next checks.
            var move = edit.Move ?? new Point3(0, 0, 0);
            // Summing the move's components tests all three at once: any infinite or NaN component
            // makes the sum non-finite.
            CadEdits.Need(double.IsFinite(edit.Scale) && edit.Scale > 1e-9 && double.IsFinite(edit.Rotation) && double.IsFinite(move.X + move.Y + move.Z), "scale must be positive; scale, rotation and move must be finite.", "INVALID_GEOMETRY");
            // An edit that would leave the block unchanged is refused.
            CadEdits.Need(edit.Scale != 1 || edit.Rotation != 0 || move != new Point3(0, 0, 0), "block_definition_geometry needs a scale, rotation or move.");
            var block = CadEdits.Block(db, tr, edit.Block);
            // The matrices apply right to left: scale about the origin, rotate about Z there, then
            // displace. With origin (0,0,0), scale 2, rotation π/2 and move (10,0,0), the point
            // (1,0,0) goes to (2,0,0), then (0,2,0), then (10,2,0).
            var transform = Matrix3d.Displacement(new Vector3d(move.X, move.Y, move.Z)) * Matrix3d.Rotation(edit.Rotation, Vector3d.ZAxis, block.Origin) * Matrix3d.Scaling(edit.Scale, block.Origin);
            var members = block.Cast<ObjectId>().Where(id => !id.IsErased).Select(id =>
            {
                var member = CadEdits.Entity<Entity>(db, tr, block.ObjectId, id.Handle.ToString(), cancel);
                // The transformed copy is only a test. Its bounds, possibly null, become the
                // extents Execute expects, and a native exception names the member that refused
                // the transform.
                try { var copy = member.GetTransformedCopy(transform); return (id, copy.Bounds); }
                catch (Teigha.Runtime.Exception) { throw new DomainException("UNSUPPORTED_ENTITY_TYPE", $"Block member {id.Handle} ({member.GetType().Name}) cannot be transformed.", false, new { handle = id.Handle.ToString() }); }
            }).ToArray();
            // A definition whose members are all erased counts as empty.
            CadEdits.Need(members.Length > 0, "The block definition has no members to transform.", "INVALID_GEOMETRY");
            return (index, edit, block, transform, members);
        }).ToArray();

    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel)
        => Resolve(args, state.Document.Database, tr, cancel);

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "block_definition_geometry", (db, tr, started) =>
        {
            // Resolving again inside the write transaction retests every member before started is
            // called and before any member is transformed.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            return CadEdits.Structure(args, plans.Select(plan =>
            {
                foreach (var (id, expected) in plan.Members)
                {
                    job.CheckCancellation();
                    var member = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    member.TransformBy(plan.Transform);
                    // Members with no bounds skip this check; every other member must land each
                    // corner within 1e-6 of the copy's corners.
                    CadEdits.Need(expected is null || member.Bounds is { } box && box.MinPoint.DistanceTo(expected.Value.MinPoint) <= 1e-6 && box.MaxPoint.DistanceTo(expected.Value.MaxPoint) <= 1e-6,
                        "A block member did not take the transform.", "NATIVE_GEOMETRY_MISMATCH", new { handle = id.Handle.ToString() });
                }
                // The change reports the member count along with the requested scale, rotation and
                // move.
                return new StructureChange(plan.Index, plan.Edit.Operation, CadEdits.Ref(args, plan.Block.ObjectId), "block", plan.Block.Name, false,
                    new { members = plan.Members.Length, scale = plan.Edit.Scale, rotation = plan.Edit.Rotation, move = plan.Edit.Move });
            }).ToArray());
        });
}
