/*
 * The generic modify_entities path, for edits no specialised writer takes: erase, properties,
 * move, rotate, scale and 2D mirror, tolerance frame text, table cells and topology, and solid
 * slicing, replacement, offset and shell. Resolve checks every target (a live top-level entity of the requested
 * space on an unlocked local layer, of a kind its edit supports) and the layers, linetypes and
 * sources the edits name, reading only. Preview proves each transform on a detached copy and plans
 * table and solid edits, still writing nothing. Apply performs the edits in the caller's
 * transaction and returns the receipt; the caller commits.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class CadModifier
{
    /// <summary>A block reference target and the attribute references it carries.</summary>
    internal sealed record Block(ObjectId[] Attributes);

    /// <summary>
    /// Sources maps every target handle to its id; handles compare by value, so "1a" and "1A" are
    /// one key. Layers and Linetypes are indexed by operation and stay null where an edit sets none.
    /// </summary>
    internal sealed partial record Resolved(ObjectId Space, Dictionary<string, ObjectId> Sources,
        HashSet<string> DocumentedSolids, Dictionary<string, Block> Blocks, ObjectId[] Layers, ObjectId[] Linetypes);

    /// <summary>Compares handles by their normalized form, so any spelling of one handle is one key.</summary>
    sealed class HandleComparer : IEqualityComparer<string>
    {
        public bool Equals(string? a, string? b) => a is not null && b is not null && Validation.NormalizeHandle(a) == Validation.NormalizeHandle(b);
        public int GetHashCode(string handle) => Validation.NormalizeHandle(handle).GetHashCode();
    }
    static readonly HandleComparer ByHandle = new();

    static DomainException Fail(string code, string message, object? details = null) => new(code, message, false, details);

    internal static Resolved Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        WriteSpace.Check(args);
        if (args.Operations.Length == 0) throw Fail("INVALID_ARGUMENT", "operations must hold at least one edit.");
        var space = CadWriteSpace.Resolve(db, tr, args.TargetSpace);
        var sources = new Dictionary<string, ObjectId>(ByHandle); var documented = new HashSet<string>(ByHandle);
        var blocks = new Dictionary<string, Block>(ByHandle); var erased = new HashSet<string>(ByHandle);
        var layers = new ObjectId[args.Operations.Length]; var linetypes = new ObjectId[args.Operations.Length];
        for (var i = 0; i < args.Operations.Length; i++)
        {
            var op = args.Operations[i];
            if (op.Handles.Length == 0) throw Fail("INVALID_ARGUMENT", "Each edit names at least one handle.", new { index = i });
            Arguments(op, i);
            if (op is PropertiesSpec properties) (layers[i], linetypes[i]) = Properties(properties, db, tr, i);
            foreach (var raw in op.Handles)
            {
                cancel();
                var handle = Validation.NormalizeHandle(raw);
                // An entity erased by an earlier edit of the batch cannot be edited again.
                if (erased.Contains(handle))
                    throw Fail("INVALID_OPERATION_ORDER", "An entity erased earlier in the batch cannot be edited again.", new { index = i, handle });
                var id = CadStructureWriter.Find(db, handle);
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity || entity.OwnerId != space)
                    throw Fail("OUT_OF_SCOPE", "Edits select existing top-level entities of the requested space.", new { index = i, handle });
                var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
                if (layer.IsLocked || layer.IsDependent)
                    throw Fail("LAYER_UNAVAILABLE", "The entity's layer is locked or externally owned.", new { index = i, handle, layer = layer.Name });
                Target(op, entity, i, handle);
                sources[handle] = id;
                if (op is EraseSpec) erased.Add(handle);
                if (entity is BlockReference reference) blocks[handle] = new Block(reference.AttributeCollection.Cast<ObjectId>().ToArray());
                if (entity is Solid3d solid && DirectSolidDocumentation.Documented(solid, tr)) documented.Add(handle);
            }
        }
        var resolved = new Resolved(space, sources, documented, blocks, layers, linetypes);
        ResolveSolids(args, resolved, db, tr, cancel);
        return resolved;
    }

    /// <summary>Checks the numbers of an edit, before any target is opened.</summary>
    static void Arguments(EditSpec op, int index)
    {
        bool Finite(params double[] values) => values.All(double.IsFinite);
        var ok = op switch
        {
            EraseSpec => true,
            PropertiesSpec p => (p.Layer ?? p.Linetype) is not null || p.Color is not null && p.Color is >= 0 and <= 256,
            MoveSpec m => Finite(m.Displacement.X, m.Displacement.Y, m.Displacement.Z),
            RotateSpec r => Finite(r.Center.X, r.Center.Y, r.Center.Z, r.Angle),
            ScaleSpec s => Finite(s.Center.X, s.Center.Y, s.Center.Z, s.Factor) && s.Factor > 0,
            Mirror2dSpec m => Finite(m.First.X, m.First.Y, m.Second.X, m.Second.Y) && (m.First.X != m.Second.X || m.First.Y != m.Second.Y),
            ToleranceEdit t => !string.IsNullOrWhiteSpace(t.Text),
            _ => Part(op) ?? throw Fail("UNSUPPORTED_EDIT", "No writer takes this edit type.", new { index, type = WireTypes.NameOf(op.GetType()) }),
        };
        if (!ok) throw Fail("INVALID_ARGUMENT", "The edit's values are missing, not finite or out of range.", new { index, type = WireTypes.NameOf(op.GetType()) });
    }

    /// <summary>The layer and linetype a properties edit names: existing, local, and a layer neither locked nor frozen.</summary>
    static (ObjectId, ObjectId) Properties(PropertiesSpec spec, Database db, Transaction tr, int index)
    {
        ObjectId layer = default, linetype = default;
        if (spec.Layer is { } name)
        {
            var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!table.Has(name)) throw Fail("LAYER_UNAVAILABLE", "Layer does not exist.", new { index, layer = name });
            var record = (LayerTableRecord)tr.GetObject(table[name], OpenMode.ForRead);
            if (record.IsLocked || record.IsFrozen || record.IsDependent)
                throw Fail("LAYER_UNAVAILABLE", "Layer is locked, frozen or dependent.", new { index, layer = name });
            layer = record.ObjectId;
        }
        if (spec.Linetype is { } type)
        {
            var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (!table.Has(type) || ((SymbolTableRecord)tr.GetObject(table[type], OpenMode.ForRead)).IsDependent)
                throw Fail("LINETYPE_UNAVAILABLE", "Linetype does not exist or is dependent.", new { index, linetype = type });
            linetype = table[type];
        }
        return (layer, linetype);
    }

    /// <summary>Checks that an entity is of a kind its edit supports.</summary>
    static void Target(EditSpec op, Entity entity, int index, string handle)
    {
        var ok = op switch
        {
            ToleranceEdit => entity is FeatureControlFrame,
            _ => Part(op, entity) ?? true,
        };
        if (!ok) throw Fail("UNSUPPORTED_ENTITY_TYPE", "The entity's type does not take this edit.", new { index, handle, type = entity.GetType().Name });
    }

    /// <summary>
    /// Writes nothing: transforms are tried on detached copies (a block reference moves its
    /// attributes with it, so it is taken as transformable), and table and solid edits are planned.
    /// </summary>
    internal static void Preview(ModifyArguments args, Resolved resolved, Transaction tr, Action cancel)
    {
        for (var i = 0; i < args.Operations.Length; i++)
        {
            var op = args.Operations[i];
            if (CadPlaneCurveTransforms.Frame(op) is { } frame)
                foreach (var handle in op.Handles)
                {
                    cancel();
                    var entity = (Entity)tr.GetObject(resolved.Sources[handle], OpenMode.ForRead);
                    if (entity is BlockReference) continue;
                    try { using var copy = (Entity)entity.Clone(); copy.TransformBy(frame); }
                    catch (Teigha.Runtime.Exception error)
                    { throw Fail("UNSUPPORTED_ENTITY_TYPE", "The entity cannot take this transform.", new { index = i, handle, type = entity.GetType().Name, native_error = error.ErrorStatus.ToString() }); }
                }
            PreviewTable(args, i, resolved, tr, cancel);
            PreviewTopology(args, i, resolved, tr, cancel);
            PreviewSolid(args, i, resolved, tr, cancel);
        }
    }

    /// <summary>
    /// Applies the edits in order in the caller's transaction. Entities an edit creates are added
    /// to created before they are appended, so the caller disposes them on failure. Notices go to
    /// documentation when given.
    /// </summary>
    internal static ModifiedEntities Apply(ModifyArguments args, Resolved resolved, Transaction tr,
        List<Entity> created, WriteJob job, List<string>? documentation = null)
    {
        var modified = new List<string>(); var erased = new List<string>(); var made = new List<string>();
        var tolerances = new List<ToleranceFrameChange>(); var tables = new List<TableTopologyChange>();
        var slices = new List<SolidSliceMapping>();
        EntityRef Ref(string handle) => new(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(handle));
        for (var i = 0; i < args.Operations.Length; i++)
        {
            var op = args.Operations[i];
            foreach (var handle in op.Handles)
            {
                job.CheckCancellation();
                var entity = (Entity)tr.GetObject(resolved.Sources[handle], OpenMode.ForWrite);
                var normalized = Validation.NormalizeHandle(handle);
                switch (op)
                {
                    case EraseSpec: entity.Erase(); erased.Add(normalized); continue;
                    case PropertiesSpec p:
                        if (!resolved.Layers[i].IsNull) entity.LayerId = resolved.Layers[i];
                        if (p.Color is { } color) entity.ColorIndex = color;
                        if (!resolved.Linetypes[i].IsNull) entity.LinetypeId = resolved.Linetypes[i];
                        break;
                    case ToleranceEdit t:
                        ((FeatureControlFrame)entity).Text = t.Text;
                        tolerances.Add(new ToleranceFrameChange(i, Ref(handle), t.Text));
                        break;
                    default:
                        if (CadPlaneCurveTransforms.Frame(op) is { } frame)
                        {
                            if (op is Mirror2dSpec && CadAnnotationMirrorEditor.Supported(entity.GetType()))
                                CadAnnotationMirrorEditor.Mirror(entity, frame);
                            else CadAnnotationTransformEditor.Transform(entity, frame);
                        }
                        else
                        {
                            TableTopologyChange? change = null; SolidSliceMapping? slice = null;
                            ApplyTable(args, i, entity, Ref(handle), tr, job.CheckCancellation, documentation, ref change);
                            ApplyTopology(args, i, entity, Ref(handle), tr, job.CheckCancellation, documentation, ref change);
                            ApplySolid(args, i, resolved, entity, Ref(handle), tr, created, job.CheckCancellation, ref slice);
                            if (change is not null) tables.Add(change);
                            if (slice is not null) { slices.Add(slice); if (slice.other is { } other) made.Add(other.handle); }
                        }
                        break;
                }
                modified.Add(normalized);
            }
        }
        var gone = erased.ToHashSet(StringComparer.Ordinal);
        return new ModifiedEntities(args.OperationId, "committed", false,
            modified.Where(h => !gone.Contains(h)).Distinct(StringComparer.Ordinal).Select(Ref).ToArray(),
            erased.Distinct(StringComparer.Ordinal).Select(Ref).ToArray(), made.Select(Ref).ToArray(),
            Array.Empty<CopyMapping>(), "single_command",
            slice_mappings: slices.Count == 0 ? null : slices.ToArray(),
            stock_changes: resolved.StockChanges.Count == 0 ? null : resolved.StockChanges.ToArray(),
            table_topology_changes: tables.Count == 0 ? null : tables.ToArray(),
            tolerance_changes: tolerances.Count == 0 ? null : tolerances.ToArray());
    }

    static bool? Part(EditSpec op, Entity? entity = null)
    {
        bool? ok = null;
        TableCheck(op, entity, ref ok); TopologyCheck(op, entity, ref ok); SolidCheck(op, entity, ref ok);
        return ok;
    }

    // The table, table topology and solid parts live in CadModifierTables.cs,
    // CadModifierTableTopology.cs and CadModifierSolids.cs. Each check
    // sets ok only for its own edits (the target's kind when entity is given, else the edit's
    // values); an edit no part takes is refused as unsupported.
    static partial void TableCheck(EditSpec op, Entity? entity, ref bool? ok);
    static partial void PreviewTable(ModifyArguments args, int index, Resolved resolved, Transaction tr, Action cancel);
    static partial void ApplyTable(ModifyArguments args, int index, Entity entity, EntityRef source,
        Transaction tr, Action cancel, List<string>? documentation, ref TableTopologyChange? change);
    static partial void TopologyCheck(EditSpec op, Entity? entity, ref bool? ok);
    static partial void PreviewTopology(ModifyArguments args, int index, Resolved resolved, Transaction tr, Action cancel);
    static partial void ApplyTopology(ModifyArguments args, int index, Entity entity, EntityRef source,
        Transaction tr, Action cancel, List<string>? documentation, ref TableTopologyChange? change);
    static partial void SolidCheck(EditSpec op, Entity? entity, ref bool? ok);
    static partial void ResolveSolids(ModifyArguments args, Resolved resolved, Database db, Transaction tr, Action cancel);
    static partial void PreviewSolid(ModifyArguments args, int index, Resolved resolved, Transaction tr, Action cancel);
    static partial void ApplySolid(ModifyArguments args, int index, Resolved resolved, Entity entity, EntityRef source,
        Transaction tr, List<Entity> created, Action cancel, ref SolidSliceMapping? slice);
}
