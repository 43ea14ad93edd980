/*
 * block_from_objects: moves top-level entities of the current space into a new block definition
 * whose base point is BasePoint, and puts one reference to it at that point, so the drawing looks
 * the same. The members keep their coordinates; the reference's extents are checked against the
 * entities' own.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadBlockFromObjects
{
    /// <summary>
    /// True when at least one operation builds a block from objects.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Any(edit => edit is BlockFromObjectsEdit);

    static (int Index, BlockFromObjectsEdit Edit, Entity[] Entities)[] Resolve(StructureWriteArguments args, Database db, Transaction tr, Action cancel)
    {
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // used and names are shared by all edits in the request, so an entity can go into only one
        // new block and two new blocks cannot share a name, ignoring case.
        var used = new HashSet<ObjectId>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return CadEdits.Edits<BlockFromObjectsEdit>(args.Operations).Select((edit, index) =>
        {
            // The name is first checked against the existing block table.
            CadEdits.NewName(blocks, edit.Name);
            CadEdits.Need(names.Add(edit.Name), "Each new block needs its own name.", "NAME_COLLISION", new { name = edit.Name });
            // A sum is NaN or infinite when any part of it is, so one test covers all three
            // coordinates.
            CadEdits.Need(double.IsFinite(edit.BasePoint.X + edit.BasePoint.Y + edit.BasePoint.Z), "base_point must be finite.", "INVALID_GEOMETRY");
            var entities = edit.Handles.Select(handle => CadEdits.Entity<Entity>(db, tr, db.CurrentSpaceId, handle, cancel)).ToArray();
            // used.Add returns false for an entity already taken by this or an earlier edit, which
            // fails the edit; an empty handle list also fails.
            CadEdits.Need(entities.Length > 0 && entities.All(entity => used.Add(entity.ObjectId)), "A block needs entities, each used once.");
            CadEdits.Need(entities.All(entity => entity is not Viewport), "Viewports cannot move into a block.", "UNSUPPORTED_ENTITY_TYPE");
            return (index, edit, entities);
        }).ToArray();
    }

    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action cancel)
        => Resolve(args, state.Document.Database, tr, cancel);

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "block_from_objects", (db, tr, started) =>
        {
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            // The block table is opened for write to take the new records, and the current space
            // is opened for write to take the replacing references.
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var created = new List<EntityRef>();
            var changes = plans.Select(plan =>
            {
                var (index, edit, entities) = plan;
                var basePoint = new Point3d(edit.BasePoint.X, edit.BasePoint.Y, edit.BasePoint.Z);
                // Bounds are read before anything is erased; OfType drops entities without bounds,
                // so extents can be shorter than entities.
                var extents = entities.Select(entity => entity.Bounds).OfType<Extents3d>().ToArray();
                // Origin and the reference's position are both the base point, so members keep
                // their world positions: a member at (10,5) with base (2,1) shows at (10,5) -
                // (2,1) + (2,1) = (10,5).
                var block = new BlockTableRecord { Name = edit.Name, Origin = basePoint };
                blocks.Add(block); tr.AddNewlyCreatedDBObject(block, true);
                foreach (var entity in entities)
                {
                    job.CheckCancellation();
                    // Each source is cloned into the block and then erased, which moves it.
                    var member = (Entity)entity.Clone();
                    block.AppendEntity(member); tr.AddNewlyCreatedDBObject(member, true);
                    // A reference's attributes are its own objects: they move with copies of their own.
                    if (entity is BlockReference source && member is BlockReference copy)
                        foreach (var id in source.AttributeCollection)
                        { var attribute = (AttributeReference)((AttributeReference)tr.GetObject(id, OpenMode.ForRead)).Clone(); copy.AttributeCollection.AppendAttribute(attribute, copy); tr.AddNewlyCreatedDBObject(attribute, true); }
                    tr.GetObject(entity.ObjectId, OpenMode.ForWrite).Erase();
                }
                // Only the position and the block are set on the reference.
                var reference = new BlockReference(basePoint, block.ObjectId);
                space.AppendEntity(reference); tr.AddNewlyCreatedDBObject(reference, true);
                // Skipped when no entity had bounds.
                if (extents.Length > 0)
                {
                    // The union of the originals' extents must match the reference's extents
                    // corner by corner, within 1e-6.
                    var before = extents.Aggregate((a, b) => a.Add(b)); var after = reference.GeometricExtents;
                    CadEdits.Need(before.MinPoint.DistanceTo(after.MinPoint) <= 1e-6 && before.MaxPoint.DistanceTo(after.MaxPoint) <= 1e-6, "The block reference does not cover the entities it replaced.", "NATIVE_GEOMETRY_MISMATCH");
                }
                created.Add(CadEdits.Ref(args, reference.ObjectId));
                // created[^1] is the reference added just above; members is the number of entities
                // moved.
                return new StructureChange(index, edit.Operation, CadEdits.Ref(args, block.ObjectId), "block", edit.Name, true, new { reference = created[^1].handle, members = entities.Length });
            }).ToArray();
            // Structure receives the changes, the new references and references to the erased
            // originals.
            return CadEdits.Structure(args, changes, created.ToArray(), plans.SelectMany(plan => plan.Entities).Select(entity => CadEdits.Ref(args, entity.ObjectId)).ToArray());
        });
}
