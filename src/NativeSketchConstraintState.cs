/*
 * The observed state of one native part sketch for the sketch constraint writer: the body and its
 * history, the sketch and its profiles, its inputs and relations, and a token over all of it (a
 * change of geometry, relations, variables, profiles or status gives another token). A control is
 * one dimensional relation with its variable, read through the constraint manager and the owner's
 * variables.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Multicad;
using Multicad.Constants;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class NativeSketchConstraintState
{
    internal sealed record SketchState(PlanarSketch Sketch, JsonElement Profiles);
    /// <summary>The body, its Solid3d, its history, warnings about items not up to date, and its drawing views.</summary>
    internal sealed record PartState(Mc3dSolid Body, ObjectId Representation, McObjectId[] Contents, string[] Warnings, ModelViewFollowers.Snapshot Views);
    internal sealed record Snapshot(SketchState Sketch, PartState Part, NativeSketchMembers.Snapshot Inputs, JsonElement Relations, string Token);
    /// <summary>
    /// A dimensional relation (Constraint) and its variable: value and expression, the variable's
    /// metadata (VariableState), the manager's parameter binding and value, and the relation's own
    /// value and expression. Member is the first input it binds.
    /// </summary>
    internal sealed record Control(Snapshot State, McObjectId Constraint, McObjectId Variable, McObjectId Member, string Kind, double Value, string Expression,
        JsonElement VariableState, McObjectId ParameterVariable, double? ParameterValue, double? ParameterRawValue, double RelationValue, string? RelationExpression);

    /// <summary>The write last resolved on this thread, which the writer's verification re-reads after the solve.</summary>
    [ThreadStatic] internal static (ModifyArguments Args, DocumentState State, Snapshot Before)? Planned;

    static string Key(McObjectId id) => id.ToString();
    internal static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static void Need(bool ok, string code, string message) => NativeSketchMembers.Need(ok, code, message);

    /// <summary>
    /// Reads the sketch sketchId of the top-level Model Space body handle. A write request (one
    /// operation) becomes the planned write unless plan is false.
    /// </summary>
    internal static Snapshot Capture(string handle, string sketchId, ModifyArguments args, DocumentState state, Transaction tx, Action cancel, bool plan = true)
    {
        cancel();
        var db = state.Document.Database;
        var id = CadStructureWriter.Find(db, handle);
        var model = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        Need(tx.GetObject(id, OpenMode.ForRead) is Solid3d solid && solid.OwnerId == model, "OUT_OF_SCOPE", "A top-level Model Space body is required.");
        var document = McDocument.ActiveDocument;
        Need(document is not null && Same(document.Path, state.Document.Name), "DOCUMENT_CONTEXT_MISMATCH", "MultiCAD active document differs from the requested document.");
        var body = McObjectId.FromHandle(id.Handle.Value, document!.ID).GetObjectOfType<Mc3dSolid>();
        Need(body is not null && body.ID.Handle == id.Handle.Value, "UNSUPPORTED_ENTITY_TYPE", "The handle does not name a MultiCAD body.");
        var contents = ModelInventoryBudget.History(body!, cancel).ToArray();
        var matches = contents.Where(x => Same(Key(x), sketchId)).ToArray();
        Need(matches.Length == 1, "OUT_OF_SCOPE", "The sketch is not in this body's current history.");
        var sketch = matches[0].GetObjectOfType<PlanarSketch>();
        Need(sketch is not null, "UNSUPPORTED_ENTITY_TYPE", "The history item is not a sketch.");
        Need(sketch!.DbEntity.Document?.ID == body!.DbEntity.Document?.ID, "CONSTRAINT_SCOPE_MISMATCH", "The sketch and body owner differ.");
        using var manager = NativeSketchMembers.Manager(sketch, false);
        var keys = manager?.GetAllConstraints();
        Need(keys is not null, "CONSTRAINTS_UNAVAILABLE", "The native constraint inventory is unavailable.");
        var inputs = NativeSketchMembers.Capture(sketch, state, tx, cancel, manager, keys!);
        var relations = Relations(manager!, cancel, inputs, keys!);
        var profiles = Wire.Element(contents.Where(x => x.GetObjectOfType<SketchProfile>()?.ParentSketchID == sketch.ID).Select(x => new { profile_id = Key(x) }));
        var warnings = contents.Select(x => x.GetObjectOfType<HistoryItem>()).OfType<HistoryItem>().Where(i => !i.IsSuppressed && i.Status != McItemStatus.Ok)
            .Select(i => $"MODEL_ITEM_NOT_UPDATED: History item {Key(i.ID)} is {i.Status}.").ToArray();
        var part = new PartState(body, id, contents, warnings, ModelViewFollowers.Resolve(body, contents, cancel, false));
        var token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            handle, inputs = inputs.Token, curves = inputs.Members.Select(m => m.Curve), relations, profiles,
            status = sketch.Status.ToString(), edit = sketch.IsInEditMode, suppressed = sketch.IsSuppressed
        }, Wire.Json)));
        var snapshot = new Snapshot(new(sketch, profiles), part, inputs, relations, token);
        if (plan && args.Operations.Length == 1) Planned = (args, state, snapshot);
        return snapshot;
    }

    /// <summary>
    /// The relations of the manager's network in inventory order with their references, value,
    /// variable and expression. Given inputs, each row says whether it binds only those inputs
    /// (bound) and the whole set whether all do (complete).
    /// </summary>
    internal static JsonElement Relations(Constraint2dManager manager, Action cancel, NativeSketchMembers.Snapshot? inputs, List<McObjectId> keys)
    {
        bool Bound(IConstraintObjectInfo? r) => r is null || inputs!.Members.Any(m => m.ObjectId == r.ObjectId) || inputs.Construction.Any(m => m.Id == r.ObjectId);
        var rows = keys.Select(k =>
        {
            cancel();
            using var info = manager.GetConstraintInfo(k) ?? throw new DomainException("CONSTRAINTS_UNAVAILABLE", "A native relation became unreadable.");
            return new
            {
                id = Key(k), type = info.Type.ToString(), first = SketchConstraintsReader.Ref(info.FirstObject), second = SketchConstraintsReader.Ref(info.SecondObject),
                third = SketchConstraintsReader.Ref(info.ThirdObject), value = double.IsFinite(info.Param) ? info.Param : (double?)null,
                variable_id = SketchConstraintsReader.Id(info.VarId), expression = info.VarExpression,
                bound = inputs is null ? (bool?)null : Bound(info.FirstObject) && Bound(info.SecondObject) && Bound(info.ThirdObject)
            };
        }).ToArray();
        return Wire.Element(new { scope_id = Key(manager.ScopeId), network = manager.ConstraintsNetworkType.ToString(), complete = inputs is null ? (bool?)null : rows.All(r => r.bound == true), constraints = rows });
    }

    /// <summary>The dimensional relation id of the snapshot's sketch as a control; OBJECT_NOT_FOUND, OUT_OF_SCOPE for a geometric one.</summary>
    internal static Control ControlOf(Snapshot state, string id, Action cancel)
    {
        cancel();
        var sketch = state.Sketch.Sketch;
        using var manager = NativeSketchMembers.Manager(sketch, false);
        var key = manager?.GetAllConstraints()?.SingleOrDefault(k => Same(Key(k), id)) ?? McObjectId.Null;
        Need(!key.IsNull, "OBJECT_NOT_FOUND", "The sketch has no relation with this id.");
        using var info = manager!.GetConstraintInfo(key);
        Need(info is { IsDimensional: true, VarId.IsNull: false }, "OUT_OF_SCOPE", "Only a dimensional relation has a numeric control.");
        using var variables = sketch.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.DraftingStandard);
        var variable = variables.GetVariableInfo(info!.VarId);
        if (variable is null || !variables.GetVariableValue(info.VarId, out var value))
            throw new DomainException("CONSTRAINT_PARAMETER_UNAVAILABLE", "The relation's variable cannot be read.", false, new { constraint_id = id, variable_id = Key(info.VarId) });
        var host = variables.GetVariableHostObjectId(info.VarId);
        var parameter = manager.GetConstraintParamId(key);
        var raw = !parameter.IsNull && variables.GetVariableValue(parameter, out var r) ? r : (double?)null;
        var member = info.FirstObject is { } first ? state.Inputs.Members.FirstOrDefault(m => m.ObjectId == first.ObjectId && (m.Segment ?? -1) == first.PolylineSegmentIndex) : null;
        Need(member is not null, "SKETCH_BINDING_UNAVAILABLE", "The control binds no input curve of the sketch.");
        var param = manager.GetConstraintParamValue(key);
        return new(state, key, info.VarId, member!.Id, NativeSketchMembers.Kind(info.Type), value, variable.Expression,
            Wire.Element(new { name = variable.Name, type = variable.Type.ToString(), expression = variable.Expression, host_object_id = host.IsNull ? null : Key(host) }),
            parameter, double.IsFinite(param) ? param : null, raw, info.Param, info.VarExpression);
    }
}
