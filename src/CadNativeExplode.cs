/*
 * native_explode: replaces block references, associative arrays and polylines with the entities
 * they are made of, in their own space, and erases them. Resolve refuses other entity types,
 * blocks marked not explodable, external references and non-uniformly scaled references, whose
 * arcs and circles would not stay arcs and circles.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Preflight and Execute both go through Resolve, so a request is checked the same way before the
/// write and inside it.
/// </summary>
internal static class CadNativeExplode
{
    /// <summary>
    /// Routes any request that holds at least one native_explode edit to this class.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is NativeExplode);

    /// <summary>
    /// Gathers the handles of all explode edits, removing duplicates without regard to case so an
    /// entity named twice is exploded once. Each handle is then looked up in the request's space.
    /// </summary>
    static Entity[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var space = CadEdits.Space(args, db, tr);
        return CadEdits.Edits<NativeExplode>(args.Operations).SelectMany(edit => edit.Handles).Distinct(StringComparer.OrdinalIgnoreCase).Select(handle =>
        {
            var entity = CadEdits.Entity<Entity>(db, tr, space, handle, cancel);
            // An entity that is not a block reference must be a Polyline with at least two
            // vertices, or it fails with UNSUPPORTED_ENTITY_TYPE.
            if (entity is BlockReference reference)
            {
                var block = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
                CadEdits.Need(block.Explodable && !block.IsFromExternalReference, "The block is not explodable or is an external reference.", "OUT_OF_SCOPE", new { handle, block = block.Name });
                var scale = reference.ScaleFactors;
                // Scale counts as uniform when Y and Z each differ from X by at most 1e-12 of |X|.
                // So (2,2,2) passes, while (2,2,1) fails with INVALID_GEOMETRY.
                CadEdits.Need(Math.Abs(scale.X - scale.Y) <= 1e-12 * Math.Abs(scale.X) && Math.Abs(scale.X - scale.Z) <= 1e-12 * Math.Abs(scale.X), "Only uniformly scaled references can be exploded.", "INVALID_GEOMETRY", new { handle });
            }
            else CadEdits.Need(entity is Polyline { NumberOfVertices: >= 2 }, "native_explode takes block references, associative arrays and polylines.", "UNSUPPORTED_ENTITY_TYPE", new { handle, type = entity.GetType().Name });
            return entity;
        }).ToArray();
    }

    /// <summary>
    /// Runs the same checks without writing. A null cancel becomes a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "native_explode", (db, tr, started) =>
        {
            // Sources are resolved again inside the write transaction before started() is called.
            var sources = Resolve(args, db, tr, job.CheckCancellation);
            var created = new List<ObjectId>();
            started();
            foreach (var source in sources)
            {
                job.CheckCancellation();
                // The collection is disposed after each source. Pieces are appended to the space
                // and registered before that.
                using var pieces = new DBObjectCollection();
                source.Explode(pieces);
                CadEdits.Need(pieces.Count > 0, "The entity exploded into nothing.", "INVALID_GEOMETRY", new { handle = source.Handle.ToString() });
                // Pieces go to the block record that owns the source, so they stay in its space.
                var space = (BlockTableRecord)tr.GetObject(source.OwnerId, OpenMode.ForWrite);
                foreach (Entity piece in pieces) { created.Add(space.AppendEntity(piece)); tr.AddNewlyCreatedDBObject(piece, true); }
                // The source is erased only after all its pieces are appended.
                tr.GetObject(source.ObjectId, OpenMode.ForWrite).Erase();
            }
            // Every source must be erased and every created id valid and not erased, or the call
            // fails with NATIVE_GEOMETRY_MISMATCH.
            CadEdits.Need(sources.All(source => source.IsErased) && created.All(id => id.IsValid && !id.IsErased), "The exploded entities were not replaced by their pieces.", "NATIVE_GEOMETRY_MISMATCH");
            // The result reports no modified entities, lists the sources as erased and every piece
            // as created.
            return CadEdits.Modified(args, []) with { erased = sources.Select(source => CadEdits.Ref(args, source.ObjectId)).ToArray(), created = created.Select(id => CadEdits.Ref(args, id)).ToArray() };
        });
}
