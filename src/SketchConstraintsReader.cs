/*
 * Reports the constraints stored on one sketch in a solid's history, after checking that the
 * request, the body, the sketch and the native constraint manager all refer to the same document.
 * Read checks the Teigha side: the hex handle must resolve to a live entity owned directly by the
 * given model space. ReadMultiCad then reopens the same handle through MultiCAD, finds the sketch
 * among the body's part contents by its string ID, and walks the manager's inventory. The
 * cancellation token is checked after each native call and for each constraint, so a long
 * inventory can stop between items.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using ReferenceObject = Multicad.DatabaseServices.Constraints.IConstraintObjectInfo;
namespace NanoCADBridge;

/// <summary>Reads persisted constraints from a direct MultiCAD sketch owned by a body-derived Model Space solid.</summary>
internal static class SketchConstraintsReader
{
    /// <summary>
    /// Only the first handle is used. It is parsed as unsigned hex and cast to long, which keeps
    /// all 64 bits in the default unchecked context. A non-hex string throws from ulong.Parse.
    /// </summary>
    public static object Read(Arguments args, DocumentState state, Transaction tx, ObjectId modelId, string instance, CancellationToken cancellation)
    {
        // Only assemblies already loaded in the AppDomain are inspected. When they are absent, the
        // call fails with CAPABILITY_UNAVAILABLE before any MultiCAD type is touched.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!assemblies.Contains("mapimgd") || !assemblies.Contains("MapiBaseTypes")) throw new DomainException("CAPABILITY_UNAVAILABLE", "MultiCAD runtime is not already loaded.");
        long handle = (long)ulong.Parse(args.Handles[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (!state.Document.Database.TryGetObjectId(new Handle(handle), out var id) || id.IsNull || !id.IsValid) throw new DomainException("OBJECT_NOT_FOUND", "Body not found.");
        if (id.IsErased || id.IsEffectivelyErased) throw new DomainException("OBJECT_ERASED", "Body was erased.");
        // OwnerId must equal modelId, so an entity owned by anything else is rejected even when
        // its handle is valid.
        if (tx.GetObject(id, OpenMode.ForRead) is not Entity entity || entity.OwnerId != modelId) throw new DomainException("OUT_OF_SCOPE", "A top-level Model Space body is required.");
        return ReadMultiCad(args, state, handle, instance, cancellation);
    }

    /// <summary>
    /// NoInlining keeps the MultiCAD types out of Read's compiled body, so the JIT only resolves
    /// them once the assembly check has passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static object ReadMultiCad(Arguments args, DocumentState state, long handle, string instance, CancellationToken cancellation)
    {
        void Check() => cancellation.ThrowIfCancellationRequested();
        // An unnamed drawing always fails here. A named one must match the MultiCAD active
        // document by full path, ignoring case.
        var context = McDocument.ActiveDocument;
        if (context is null || !state.Document.IsNamedDrawing || !string.Equals(Path.GetFullPath(context.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase))
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "MultiCAD active document differs from the requested document.");
        // The numeric handle is reused in the active MultiCAD document, and the path comparison
        // above is what ties that document to the requested one.
        var bodyId = McObjectId.FromHandle(handle, context.ID);
        var body = bodyId.GetObjectOfType<Mc3dSolid>();
        // Comparing the ID after the typed open rejects a result that resolved to a different
        // object.
        if (body is null || body.ID != bodyId) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Source is not a matching Mc3dSolid.");
        var contents = body.GetPartContents(false);
        Check();
        if (contents is null) throw new DomainException("ANALYSIS_LIMIT_EXCEEDED", "Body history is unavailable.");
        // History IDs are matched by their ToString form. Zero matches and duplicates both throw,
        // so the sketch must appear exactly once in the body's current history.
        var matches = contents.Where(x => x.ToString() == args.ModelObjectId).ToArray();
        if (matches.Length != 1) throw new DomainException("OUT_OF_SCOPE", "Sketch is not in this body's current history.");
        var sketchId = matches[0];
        var sketch = sketchId.GetObjectOfType<PlanarSketch>();
        if (sketch is null || sketch.ID != sketchId) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "History item is not a PlanarSketch.");
        // The null-conditional access means a sketch with no document also fails this check.
        if (sketch.DbEntity.Document?.ID != body.DbEntity.Document.ID)
            throw new DomainException("CONSTRAINT_SCOPE_MISMATCH", "The exact sketch and body owner differ.");
        // The manager is disposed when the method returns, so every read from it, including
        // per-constraint details, must happen inside this method.
        using var manager = NativeSketchMembers.Manager(sketch, false);
        Check();
        if (manager is null) throw new DomainException("CAPABILITY_UNAVAILABLE", "MCS constraints manager is unavailable.");
        var scope = manager.ConstraintsNetworkType;
        var reportedId = manager.PlanarSketchId;
        // On mismatch, the error carries the requested ID plus every identity the manager reports,
        // with null IDs given as null.
        if (reportedId != sketchId) throw new DomainException("CONSTRAINT_SCOPE_MISMATCH", "Native manager does not identify the requested sketch and document scope.", false,
            new { requested_sketch_id = sketchId.ToString(), actual_sketch_id = reportedId.IsNull ? null : reportedId.ToString(), actual_network = scope.ToString(), actual_scope_id = manager.ScopeId.IsNull ? null : manager.ScopeId.ToString(), actual_document_id = manager.DocumentId.IsNull ? null : manager.DocumentId.ToString() });
        var inventory = manager.GetAllConstraints();
        Check();
        // A null inventory is an error, not an empty list. An empty constraints array in the
        // result therefore means the manager listed none.
        if (inventory is null) throw new DomainException("CONSTRAINTS_UNAVAILABLE", "Native constraint inventory is null; no empty-inventory claim is made.");
        var constraints = new List<object>();
        foreach (var cid in inventory)
        {
            Check();
            // Each info is disposed at the end of its pass, after all its fields have been copied
            // into the anonymous row.
            using var info = manager.GetConstraintInfo(cid);
            if (info is null) throw new DomainException("CONSTRAINTS_UNAVAILABLE", "Constraint details are unavailable.");
            // NaN and infinite parameters are reported as null.
            double value = info.Param;
            constraints.Add(new
            {
                mc_id = cid.ToString(), type = info.Type.ToString(), is_geometrical = info.IsGeometrical, is_dimensional = info.IsDimensional,
                first = Ref(info.FirstObject), second = Ref(info.SecondObject), third = Ref(info.ThirdObject), parameter_value = double.IsFinite(value) ? value : (double?)null,
                parameter_value_unit = "native_constraint_units", variable_id = Id(info.VarId), variable_name = Text(info.VarName),
                variable_expression = Text(info.VarExpression), dimension_id = Id(info.DimId)
            });
        }
        Check();
        // Constraints are reported as stored, with no solver run. Presentation is gathered last
        // and uses the same cancellation check.
        return new { source_ref = new EntityRef(instance, state.Id, args.Handles[0]), sketch_id = sketchId.ToString(), network = scope.ToString(), manager_document_id = Id(manager.DocumentId), scope_id = Id(manager.ScopeId), identity_scope = "bridge_document_revision", reference_coordinate_system = "native_constraint_reference", solver_status = "not_evaluated", constraints, presentation = SketchVisibilityState.Observe(body, sketch, Check) };
    }
    /// <summary>
    /// Text over 8192 characters fails the whole read rather than being truncated. Null passes
    /// through.
    /// </summary>
    private static string? Text(string? text) => text is { Length: > 8192 } ? throw new DomainException("ENTITY_TOO_LARGE", "Constraint text exceeds8192 characters.") : text;
    internal static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();
    /// <summary>
    /// Returns null for a missing reference or a null object ID. The point is given only when all
    /// three coordinates are finite. All NaN is labeled a whole-object or unspecified point, and
    /// any other mix, such as (1, NaN, 2) or one infinity, is labeled non-finite.
    /// </summary>
    internal static object? Ref(ReferenceObject? info)
    {
        if (info is null || info.ObjectId.IsNull) return null;
        var point = info.PointRefOnObject;
        var values = new[] { point.X, point.Y, point.Z };
        bool allFinite = values.All(double.IsFinite), allNaN = values.All(double.IsNaN);
        var incompleteReason = allFinite ? null : allNaN ? "whole_object_or_unspecified_native_point" : "non_finite_native_reference";
        return new { object_id = info.ObjectId.ToString(), subentity_id = Id(info.SubentId), polyline_segment_index = info.PolylineSegmentIndex, point = allFinite ? values : null, point_unavailable_reason = incompleteReason };
    }
}
