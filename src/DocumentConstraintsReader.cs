/*
 * Checks that the requested handles name top-level Model Space entities in the active named
 * drawing, then reads the ACAD 2D constraint network of one workplane through MultiCAD. Read makes
 * the host-side checks inside the caller's transaction and only then calls Native. Native matches
 * the MultiCAD document to the bridge document, maps each selected handle to its native identity,
 * and walks every constraint in a stable order. Each constraint that touches a selected object
 * becomes a row with its references, parameter value and variable fields, and variables can add a
 * whole-network inventory. The cancellation token is checked between native calls, and the
 * returned shapes are run through size budgets.
 */
using MapiBaseTypes;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using NanoCAD.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class DocumentConstraintsReader
{
    /// <summary>
    /// Read throws before any native MultiCAD call unless both MultiCAD assemblies are already
    /// loaded, Model Space is the current space, and every handle resolves to an entity whose owner
    /// is modelId.
    /// </summary>
    internal static object Read(Arguments args, DocumentState state, Transaction tx, ObjectId modelId, string bridge, System.Threading.CancellationToken cancellation)
    {
        // Assembly names are compared case-insensitively.
        var names = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!names.Contains("mapimgd") || !names.Contains("MapiBaseTypes")) throw new DomainException("CAPABILITY_UNAVAILABLE", "MultiCAD runtime must already be loaded.");
        if (state.Document.Database.CurrentSpaceId != modelId) throw new DomainException("OUT_OF_SCOPE", "Activate Model Space before inspecting drawing constraints.");
        // A handle whose entity sits inside a block definition or another layout fails the OwnerId
        // check, so nested entities are refused rather than inspected.
        foreach (var raw in args.Handles) { cancellation.ThrowIfCancellationRequested(); var e = CadStructureWriter.Find(state.Document.Database, raw); if (tx.GetObject(e, OpenMode.ForRead) is not Entity top || top.OwnerId != modelId) throw new DomainException("OUT_OF_SCOPE", "Constraint inspection targets existing top-level Model Space entities."); }
        return Native(args, state, tx, modelId, bridge, cancellation);
    }

    /// <summary>
    /// NoInlining keeps the MultiCAD types out of Read's body, so the JIT loads them only after
    /// Read's loaded-assembly check has passed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static object Native(Arguments args, DocumentState state, Transaction tx, ObjectId modelId, string bridge, System.Threading.CancellationToken cancellation)
    {
        double[] Vector(Point3 p) => [p.X, p.Y, p.Z]; var doc = McDocument.ActiveDocument; var sheet = McDocumentsManager.GetActiveSheet();
        void Check() => cancellation.ThrowIfCancellationRequested();
        // Both paths are normalized with Path.GetFullPath and compared case-insensitively, so
        // MultiCAD's active document must be the same saved file as the bridge document, and an
        // unnamed drawing is refused.
        if (doc is null || sheet is null || !state.Document.IsNamedDrawing || !string.Equals(Path.GetFullPath(doc.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase)) throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "Matching named MultiCAD drawing required.");
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Handles are parsed as hexadecimal. sources maps each native identity string back to the
        // caller's handle spelling, and a repeated handle makes Dictionary.Add throw.
        foreach (var raw in args.Handles) { var mc = McObjectId.FromHandle(Convert.ToInt64(raw, 16), doc.ID); if (mc.IsNull) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Selected entity has no native constraint identity."); sources.Add(mc.ToString(), raw); }
        // A missing workplane falls back to the world XY plane; the native plane is disposed in
        // the finally block when it implements IDisposable.
        var plane = DrawingWorkplaneNative.Plane(args.Workplane ?? DrawingWorkplane.XY);
        try
        {
            using var cm = sheet.Get2dConstraintsManager(Constraint2dNetType.ACAD, sheet.ID, plane);
            Check(); if (cm is null) throw new DomainException("CONSTRAINTS_UNAVAILABLE", "No readable ACAD network for the requested workplane; no empty-network claim is made.");
            // The manager must belong to this sheet, must not be tied to a planar sketch, and must
            // be an ACAD network, otherwise rows could describe another scope.
            if (cm.DocumentId != sheet.ID || !cm.PlanarSketchId.IsNull || cm.ConstraintsNetworkType != Constraint2dNetType.ACAD) throw new DomainException("CONSTRAINT_SCOPE_MISMATCH", "Native manager resolved a different drawing or constraint network.");
            // A null inventory is reported as an error and is never treated as an empty list.
            var ids = cm.GetAllConstraints(); Check(); if (ids is null) throw new DomainException("CONSTRAINTS_UNAVAILABLE", "Native constraint inventory is unavailable; not interpreted as empty.");
            // referenceHandles starts as a copy of the selected identities and grows as Model
            // Space is scanned.
            var referenceHandles = new Dictionary<string, string>(sources, StringComparer.OrdinalIgnoreCase);
            // Reference scanning and constraint rows each have their own 8 MiB budget, and both
            // are given Check so that long loops stay cancellable.
            var referenceCapacity = new SerializedCapacity(ModelInventoryBudget.MaxBytes, Check);
            using IEnumerator<ObjectId> scan = ((BlockTableRecord)tx.GetObject(modelId, OpenMode.ForRead)).Cast<ObjectId>().GetEnumerator();
            // referenceHandleFor first looks in the cache, then advances one shared Model Space
            // enumerator and caches every identity it passes. The enumerator never restarts, so
            // across all calls each entity is visited at most once, and null means the whole space
            // was scanned without a match.
            bool exhausted = false; string? referenceHandleFor(string identity)
            {
                if (referenceHandles.TryGetValue(identity, out var hit)) return hit;
                while (!exhausted)
                {
                    Check(); if (!scan.MoveNext()) { exhausted = true; break; }
                    // Entities without a native identity are skipped and never cached.
                    var oid = scan.Current; var identified = McObjectId.FromHandle(oid.Handle.Value, doc.ID); if (identified.IsNull) continue;
                    var candidate = identified.ToString(); var handle = oid.Handle.ToString(); referenceCapacity.Add(new { object_id = candidate, handle }); referenceHandles[candidate] = handle; if (candidate.Equals(identity, StringComparison.OrdinalIgnoreCase)) return handle;
                }
                return null;
            }
            object? Ref(IConstraintObjectInfo? info)
            {
                // A point is returned only when all three components are finite. If all three are
                // NaN it is reported as whole-object or unspecified; any other mix of NaN or
                // infinity is reported as non-finite.
                if (info is null || info.ObjectId.IsNull) return null; string identity = info.ObjectId.ToString(); var p = info.PointRefOnObject; double[] point = [p.X, p.Y, p.Z]; bool finite = point.All(double.IsFinite); string? handle = referenceHandleFor(identity);
                return new { object_id = identity, source_ref = handle is null ? null : new EntityRef(bridge, state.Id, handle), subentity_id = Id(info.SubentId), polyline_segment_index = info.PolylineSegmentIndex, point = finite ? point : null, point_unavailable_reason = finite ? null : point.All(double.IsNaN) ? "whole_object_or_unspecified_native_point" : "non_finite_native_reference" };
            }
            // For each variable id, variableSources collects the handles of objects its
            // constraints reference, and variableConstraints lists those constraint ids in visit
            // order.
            var constraints = new List<object>(); var capacity = new SerializedCapacity(ModelInventoryBudget.MaxBytes, Check); var variableSources = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase); var variableConstraints = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Sorting ids by ordinal string gives the rows the same order on repeated calls.
            foreach (var id in ids.OrderBy(v => v.ToString(), StringComparer.Ordinal))
            {
                Check(); using var info = cm.GetConstraintInfo(id); if (info is null) throw new DomainException("CONSTRAINTS_UNAVAILABLE", "Constraint details are unavailable.");
                var objects = new[] { info.FirstObject, info.SecondObject, info.ThirdObject };
                // Variable bookkeeping runs before the selection filter, so a variable's
                // constraint list covers every constraint in the network, not only those touching
                // the selection.
                if (args.IncludeVariables && !info.VarId.IsNull)
                {
                    string key = info.VarId.ToString(); if (!variableSources.TryGetValue(key, out var set)) { variableSources[key] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase); variableConstraints[key] = []; }
                    variableConstraints[key].Add(id.ToString()); foreach (var o in objects.Where(p => p is not null && !p.ObjectId.IsNull)) { var hit = referenceHandleFor(o.ObjectId.ToString()); if (hit is not null) set.Add(hit); }
                }
                if (!objects.Any(p => p is not null && sources.ContainsKey(p.ObjectId.ToString()))) continue;
                // references_outside_selection holds the distinct native identities of referenced
                // objects outside the selection, in first-seen order.
                var outside = objects.Where(p => p is not null && p.ObjectId.IsNull is false && !sources.ContainsKey(p.ObjectId.ToString())).Select(p => p.ObjectId.ToString()).Distinct(StringComparer.Ordinal).ToArray();
                // The value source is picked in order: the manager's parameter if it is finite,
                // else a document-variable lookup for a dimensional constraint with a variable,
                // else none. Example: a DimAngular constraint whose manager value is NaN but whose
                // variable resolves gets the source document_variable and is labelled degrees; a
                // geometric constraint stays NaN with not_applicable.
                double parameter = info.IsDimensional ? cm.GetConstraintParamValue(id) : double.NaN; Check(); string unit = info.IsDimensional ? "unavailable" : "not_applicable"; if (double.IsFinite(parameter)) unit = "constraint_manager"; else if (info.IsDimensional && !info.VarId.IsNull) { if (DrawingVariablesAccess.TryConstraintValue(sheet, info.VarId, info.VarName, info.VarExpression, info.Type.ToString() == "DimAngular", out var variable)) { parameter = variable; unit = "document_variable"; } Check(); }
                // A non-finite parameter becomes null; Text throws when the variable name or
                // expression is longer than 8192 characters.
                var row = new { mc_id = id.ToString(), type = info.Type.ToString(), is_geometrical = info.IsGeometrical, is_dimensional = info.IsDimensional, first = Ref(info.FirstObject), second = Ref(info.SecondObject), third = Ref(info.ThirdObject), parameter_value = double.IsFinite(parameter) ? parameter : (double?)null, parameter_value_unit = info.Type.ToString() == "DimAngular" && unit == "document_variable" ? "degrees" : "native_constraint_units", parameter_value_source = unit, variable_id = Id(info.VarId), variable_name = Text(info.VarName), variable_expression = Text(info.VarExpression), dimension_id = Id(info.DimId), references_outside_selection = outside };
                capacity.Add(row); constraints.Add(row);
            }
            object? variables = null;
            if (args.IncludeVariables)
            {
                // The inventory covers the document's whole variable network regardless of the
                // selection. Its constraint_ids and source_refs come from the maps filled during
                // the constraint walk, so a variable used by no constraint gets empty arrays.
                // Angular values are labelled degrees only when the metadata came from the native
                // variable manager.
                var inventory = DrawingVariablesAccess.Read(sheet, Check);
                variables = new
                {
                    scope = "whole_ACAD_document_variable_network",
                    dependency_direction = "source_variable_to_direct_consumers",
                    value_scope = "stored_native_values_without_solver_evaluation",
                    variables = inventory.Select(v => new
                    {
                        mc_id = v.Id.ToString(),
                        name = v.Name,
                        type = v.Type,
                        expression = v.Expression,
                        value = v.Value,
                        value_available = v.Value.HasValue,
                        value_unit = v.Angular ? v.MetadataSource == "native_variable_manager" ? "degrees" : "unavailable_native_angular_units" : "native_variable_units",
                        metadata_source = v.MetadataSource,
                        host_object_id = Id(v.Host),
                        downstream_variables = v.Downstream?.Select(i => i.ToString()).ToArray(),
                        downstream_objects = v.Objects?.Select(i => i.ToString()).ToArray(),
                        downstream_constraints = v.Constraints?.Select(i => i.ToString()).ToArray(),
                        constraint_ids = variableConstraints.TryGetValue(v.Id.ToString(), out var consumers) ? consumers.ToArray() : Array.Empty<string>(),
                        source_refs = variableSources.TryGetValue(v.Id.ToString(), out var handles) ? handles.Select(h => new EntityRef(bridge, state.Id, h)).ToArray() : Array.Empty<EntityRef>()
                    }).ToArray()
                };
            }
            var workplane = args.Workplane ?? DrawingWorkplane.XY; Check();
            var result = new
            {
                source_refs = args.Handles.Select(h => new EntityRef(bridge, state.Id, h)).ToArray(), network = "ACAD", plane = args.Workplane is null ? "WCS_XY" : "explicit_workplane", workplane = new { origin = Vector(workplane.Origin), x_axis = Vector(workplane.XAxis), y_axis = Vector(workplane.YAxis) }, manager_document_id = sheet.ID.ToString(), scope_id = Id(cm.ScopeId), identity_scope = "bridge_document_revision", reference_coordinate_system = "native_constraint_reference", solver_status = "not_evaluated", scanned_constraints = ids.Count, complete = true, completeness_scope = "constraints_in_selected_workplane_network_referencing_any_selected_object; other planes and internal sketches are not inspected", constraints, variable_inventory = variables
            };
            // The complete result is checked against a 236 KiB budget before it is returned.
            SerializedCapacity.Check(result, 236 * 1024, Check); return result;
        }
        finally { (plane as IDisposable)?.Dispose(); }
    }
    /// <summary>
    /// Id turns a null native id into null and any other id into its string form.
    /// </summary>
    internal static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();
    internal static string? Text(string? value) => value?.Length > 8192 ? throw new DomainException("ENTITY_TOO_LARGE", "Constraint text exceeds8192 characters.") : value;
}
