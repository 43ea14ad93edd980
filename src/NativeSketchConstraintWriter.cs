/*
 * Adds new relations to one native 3D part sketch, or rewrites the numeric literal of one existing
 * dimensional control, then solves, rebuilds and reports a receipt. Resolve captures a snapshot
 * and enforces the caller's tokens and the duplicate rules. Execute then picks one of three write
 * routes: persistent AddConstraint outside the editor, AddConstraint inside the native sketch
 * editor, or the MCS variable setter. Once the undo tracker starts, any failure is reported as an
 * unknown outcome. A separate read path, ReadControl, reports a control together with the token
 * that a later write must echo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
namespace NanoCADBridge;

internal static partial class NativeSketchConstraintWriter
{
    /// <summary>
    /// Forwards to the shared helper. The attribute tells flow analysis that execution continues
    /// only when ok is true, so later lines may treat the checked values as non-null.
    /// </summary>
    private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool ok, string code, string message) =>
        NativeSketchMembers.Need(ok, code, message);
    /// <summary>
    /// Appended to the warnings of every successful receipt built by the local Result function,
    /// next to the rollback warning.
    /// </summary>
    private const string Warning = "INTERNAL_SKETCH_SOLVED: Native relations/control and rebuilt retained profile consumers were observed. Connected internal geometry may move according to the solver. Inspect the intended useful part through MCP; full private MCS status and native Undo/rollback are not guaranteed.";
    private static string Key(McObjectId id) => id.ToString();
    /// <summary>
    /// Takes the sketch ID from the first operation; any other operation type is rejected with
    /// INVALID_ARGUMENT. Resolve checks that there is exactly one operation before this is reached.
    /// </summary>
    private static string Sketch(ModifyArguments args) => args.Operations[0] switch
    {
        SketchConstraintsEdit edit => edit.SketchId,
        ModelSketchConstraintParameterSpec parameter => parameter.SketchId,
        _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported native sketch request.")
    };
    /// <summary>
    /// Captures the current sketch snapshot and runs every precondition for the single operation
    /// without writing anything. Execute calls it twice, in separate transactions, and requires the
    /// second token to match the first.
    /// </summary>
    private static NativeSketchConstraintState.Snapshot Resolve(
        ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        // Both the duplicate scan and the control token check assume the request holds exactly one
        // operation.
        Need(args.Operations.Length == 1, "INVALID_OPERATION_ORDER", "Native sketch constraint edits are sole operations.");
        var before = NativeSketchConstraintState.Capture(args.Operations[0].Handles.Single(), Sketch(args), args, state, tx, cancel);
        if (args.Operations[0] is SketchConstraintsEdit edit)
        {
            // The caller must echo the binding token of the current inputs, so an add that was
            // planned against older members or IDs is refused.
            Need(edit.ExpectedBindingToken is not null && before.Inputs.Token == edit.ExpectedBindingToken,
                "PRECONDITION_FAILED", "Read the current native_inputs.binding_token from inspect_model_history(sketch_ids).");
            NativeSketchMembers.ValidateInputs(edit.Constraints, before.Inputs);
            using var manager = NativeSketchMembers.Manager(before.Sketch.Sketch, false);
            // A null inventory is treated as unreadable and never as an empty network, so the
            // duplicate scan cannot be skipped silently.
            var keys = manager.GetAllConstraints();
            Need(keys is not null, "CONSTRAINTS_UNAVAILABLE", "The exact current constraint inventory is unavailable.");
            // Each requested relation is compared against every existing relation, which costs
            // specs × existing lookups and checks cancellation on each one.
            foreach (var spec in edit.Constraints)
            {
                using var info = NativeSketchMembers.Info(spec, before.Inputs);
                foreach (var key in keys)
                {
                    cancel();
                    using var existing = manager.GetConstraintInfo(key);
                    Need(existing is not null, "CONSTRAINTS_UNAVAILABLE", "An existing native relation became unreadable.");
                    // True when the existing relation already binds the same type, members and
                    // points in the order given by the request.
                    var forward = NativeSketchMembers.RequestedReferences(existing, info, spec, before.Inputs, true);
                    // For symmetric kinds that have a second member, member order carries no
                    // meaning, so a miss is retried with both sides swapped. For example, a
                    // requested parallel(B, A) still matches an existing parallel(A, B). The `is
                    // ... or ...` pattern applies to spec.Kind only.
                    var swap = !forward && spec.Second is not null && spec.Kind is "parallel" or "perpendicular" or "collinear" or "symmetric"
                        or "tangent" or "smooth" or "equal" or "concentric" or "coincident";
                    if (swap)
                    {
                        // Members, point roles and polyline segment indices are swapped together,
                        // so each point and segment stays with its own member.
                        var swapped = spec with
                        {
                            First = spec.Second, Second = spec.First, FirstPoint = spec.SecondPoint, SecondPoint = spec.FirstPoint,
                            FirstSegmentIndex = spec.SecondSegmentIndex, SecondSegmentIndex = spec.FirstSegmentIndex
                        };
                        using var swappedInfo = NativeSketchMembers.Info(swapped, before.Inputs);
                        forward = NativeSketchMembers.RequestedReferences(existing, swappedInfo, swapped, before.Inputs, true);
                    }
                    // A duplicate stops the whole request before any write. The details name the
                    // existing relation so the caller can edit its control instead.
                    if (forward) throw new DomainException("PRECONDITION_FAILED", "An existing same-type relation already binds these members and points; edit its existing control instead of adding a duplicate.", false, new
                    {
                        sketch_id = Key(before.Sketch.Sketch.ID), existing_constraint_id = Key(key), requested_kind = spec.Kind,
                        diagnosis = "duplicate_binding", solver_status = "not_evaluated"
                    });
                }
            }
        }
        else if (args.Operations[0] is ModelSketchConstraintParameterSpec write)
        {
            // Looks up the dimensional control by the caller's constraint ID in the snapshot just
            // captured.
            var selected = NativeSketchConstraintState.ControlOf(before, write.ConstraintId, cancel);
            // Both the fresh parameter token and the variable ID must match what the caller last
            // read. The ID is compared case-insensitively.
            Need(write.ExpectedParameterToken == ParameterToken(selected) &&
                write.ExpectedVariableId.Equals(Key(selected.Variable), StringComparison.OrdinalIgnoreCase),
                "PRECONDITION_FAILED", "Read the fresh actual relation/parameter token and variable ID.");
            // Lengths must be positive. Angles must also stay below π radians, so 3.2 is rejected
            // while 3.1 passes.
            Need(write.Value > 0 && (selected.Kind != "angle" || write.Value < Math.PI),
                "INVALID_ARGUMENT", "Use a positive millimeter control or an angle strictly between zero and pi radians.");
            // The spec is built only to prove that the control can be expressed as a relation. It
            // throws OUT_OF_SCOPE or a binding error otherwise, and the value is discarded.
            ControlSpec(selected, write.Value);
        }
        return before;
    }
    /// <summary>
    /// Runs the full read-side checks with a no-op cancel callback and discards the snapshot, so a
    /// request can be rejected before any write is scheduled.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action cancel = null) =>
        Resolve(args, state, tx, cancel ?? (() => { }));
    /// <summary>
    /// Hashes a JSON form of every observed field of the control, including the whole sketch state
    /// token, with SHA-256 and returns 64 uppercase hex characters. A change to any field, or
    /// anywhere in the sketch state, produces a different token. Field order follows the anonymous
    /// type, so reordering the properties changes every token.
    /// </summary>
    internal static string ParameterToken(NativeSketchConstraintState.Control value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            state_token = value.State.Token, constraint_id = Key(value.Constraint), variable_id = Key(value.Variable),
            value.Kind, value.Value, value.Expression,
            parameter_variable_id = value.ParameterVariable.IsNull ? null : Key(value.ParameterVariable),
            parameter_value = value.ParameterValue,
            parameter_raw_value = value.ParameterRawValue,
            relation_value = value.RelationValue,
            relation_expression = value.RelationExpression
        }, Wire.Json)));
    /// <summary>
    /// Turns an existing dimensional relation back into a relation spec that carries the requested
    /// value. Execute uses this spec for planning, and ReadControl uses it to check the current
    /// geometry.
    /// </summary>
    internal static SketchConstraintSpec ControlSpec(NativeSketchConstraintState.Control value, double requested)
    {
        using var manager = NativeSketchMembers.Manager(value.State.Sketch.Sketch, false);
        using var info = manager.GetConstraintInfo(value.Constraint);
        Need(info is not null, "CONSTRAINTS_UNAVAILABLE", "The current control relation is unavailable.");
        var first = Member(info.FirstObject);
        // Radius and diameter bind one member only, so the second object is never read for them.
        if (value.Kind is "radius" or "diameter")
            return new(value.Kind, Key(first.Id), null, null, null, requested);
        var second = Member(info.SecondObject);
        // An angle binds two members without point roles.
        if (value.Kind is "angle")
            return new("angle", Key(first.Id), Key(second.Id), null, null, requested);
        var firstRole = PointRole(info.FirstObject, first);
        var secondRole = PointRole(info.SecondObject, second);
        // A distance from the start to the end of one line is reported as a length of that line.
        // Reversed roles (end, start) are not folded and fall through to a distance.
        if (value.Kind == "distance" && first.Curve.Kind == "line" && first.Id == second.Id && firstRole == "start" && secondRole == "end")
            return new("length", Key(first.Id), null, null, null, requested);
        // A distance whose two references name the same point of the same member has no defined
        // measure, so it is refused.
        Need(first.Id != second.Id || firstRole != secondRole, "OUT_OF_SCOPE", "This control needs distinct actual point references; its dimensional type is retained.");
        return new(value.Kind, Key(first.Id), Key(second.Id), firstRole, secondRole, requested);

        // Resolves a constraint reference to exactly one input member. It matches either the
        // member's own ID or the owning object ID together with the polyline segment index, so two
        // matches count as ambiguous and are refused.
        NativeSketchMembers.Member Member(IConstraintObjectInfo reference)
        {
            Need(reference is not null && !reference.ObjectId.IsNull, "SKETCH_BINDING_UNAVAILABLE", "The actual dimensional member is unavailable.");
            var matches = value.State.Inputs.Members.Where(m => m.Id == reference.ObjectId ||
                (m.ObjectId == reference.ObjectId && m.Segment == reference.PolylineSegmentIndex)).ToArray();
            Need(matches.Length == 1, "SKETCH_BINDING_UNAVAILABLE", "The actual control reference is not one unique native member/segment.");
            return matches[0];
        }
        // Translates the reference's point selector into the role name the specs use, such as
        // start, end or center. A selector that cannot be decoded is refused rather than guessed.
        string PointRole(IConstraintObjectInfo reference, NativeSketchMembers.Member member)
        {
            Need(reference is not null, "SKETCH_BINDING_UNAVAILABLE", "The dimensional point is unavailable.");
            var role = NativeSketchMembers.PointRole(value.State.Inputs, member, reference);
            Need(role is not null, "OUT_OF_SCOPE", "This control requires a decoded native endpoint/center selector or an exact finite WCS pick; arbitrary reference frames and point semantics are not guessed.");
            return role;
        }
    }
    /// <summary>
    /// Reports one dimensional control without writing to it. Apart from cancellation, every
    /// failure becomes a failed read record instead of an exception.
    /// </summary>
    internal static ModelSketchConstraintParameterRead ReadControl(
        Arguments args, DocumentState state, Transaction tx, string id, Action cancel)
    {
        try
        {
            // Capture needs ModifyArguments, so a read-only instance with no operations is built
            // here, carrying only the bridge, document, revision and unit.
            var modify = new ModifyArguments(args.BridgeId, args.DocumentId, args.ExpectedRevision, "", "Millimeters", []);
            var snapshot = NativeSketchConstraintState.Capture(args.Handles.Single(), args.ModelSketchIds.Single(), modify, state, tx, cancel);
            var selected = NativeSketchConstraintState.ControlOf(snapshot, id, cancel);
            // Passing the current value makes the spec describe the geometry as it stands, so the
            // solved check below compares that geometry with its own literal.
            var current = ControlSpec(selected, selected.Value);
            bool solved;
            try
            {
                // Only a relation mismatch or a solve failure marks the control as unsolved. Other
                // errors fall through to the outer catch and fail the whole read.
                NativeSketchMembers.ValidateSolved([current], snapshot.Inputs); solved = true;
            }
            catch (DomainException error) when (error.Error.code is "DRAWING_RELATION_MISMATCH" or "CONSTRAINT_SOLVE_FAILED") { solved = false; }
            // Null when the native parameter value is unavailable, which is kept separate from an
            // observed mismatch (false).
            var evaluated = selected.ParameterValue is { } parameter ? ModelParameterSnapshot.Near(parameter, selected.Value) : null as bool?;
            // The relation descriptor agrees when its value is near the variable value and its
            // expression is either blank or parses invariantly to a near number. For example, the
            // expression "10" with value 10.0 agrees, while "d1*2" never does because it does not
            // parse.
            var linked = ModelParameterSnapshot.Near(selected.RelationValue, selected.Value) &&
                (string.IsNullOrWhiteSpace(selected.RelationExpression) ||
                double.TryParse(selected.RelationExpression, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) &&
                ModelParameterSnapshot.Near(result, selected.Value));
            // A missing parameter value (null) does not make the read ambiguous. Only unsolved
            // geometry or an observed parameter mismatch does.
            bool ambiguous = !solved || evaluated is false;
            return new(id, true, NativeSketchConstraintWriter.ParameterToken(selected), null, Key(selected.Variable),
                Key(selected.Member), current.Kind, selected.Value, selected.Kind == "angle" ? "radians" : "millimeters",
                selected.Expression, selected.VariableState.GetProperty("host_object_id").GetString(), null,
                [.. snapshot.Sketch.Profiles.EnumerateArray().Select(p => p.GetProperty("profile_id").GetString()!)],
                NativeSketchConstraintWriter.Consumers(snapshot),
                "Native owned Line/Circle/Arc/Spline/Ellipse and actual SDK polyline-segment relations with exact same-sketch source projections as immutable references; persistent dimensional numeric controls in millimeters or radians. Explicit solve/rebuild may move connected owned geometry. Native construction anchors, source geometry, relation intent/formulas, profile/feature IDs and consumer links remain retained; initial value alone is not proof of reactive driving and no globally constrained-state claim is made." + (ambiguous ? " The exact retained literal is eligible for native reconciliation; current geometry/bound evaluated parameter differs and is not claimed coherent. A write must verify requested literal, control and solved geometry agree." : ""),
                Wire.Element(new
                {
                    snapshot.Relations, member_bindings = snapshot.Inputs.Stored, control_geometry_coherent = solved,
                    control_parameter_coherent = evaluated, control_variable_value_coherent = true,
                    needs_native_resolution = ambiguous,
                    parameter_binding_getter_available = !selected.ParameterVariable.IsNull,
                    parameter_value_getter_available = selected.ParameterValue is not null,
                    parameter_raw_value_available = selected.ParameterRawValue is not null,
                    parameter_variable_id = selected.ParameterVariable.IsNull ? null : Key(selected.ParameterVariable),
                    parameter_value = selected.ParameterValue,
                    parameter_raw_value = selected.ParameterRawValue,
                    raw_parameter_value_matches_literal = selected.ParameterRawValue is { } raw ? ModelParameterSnapshot.Near(raw, selected.Value) : null as bool?,
                    relation_control_value = selected.RelationValue,
                    relation_variable_expression = selected.RelationExpression,
                    descriptor_matches_current_variable = linked,
                    descriptor_lifetime = "dynamic synchronization with the owner MCS value is not guaranteed",
                    variable_value = selected.Value
                }));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            // The failure record carries "code: message" for domain errors and only the exception
            // type name otherwise. Parameter-read details are kept only for
            // CONSTRAINT_PARAMETER_UNAVAILABLE errors that carry details.
            return new(id, false, null, error is DomainException failure ? failure.Error.code + ": " + failure.Message : error.GetType().Name,
                null, null, null, null, "relation_declared_mm_or_radians", null, null, null, [], [],
                "Native owned Line/Circle/Arc/Spline/Ellipse and actual SDK polyline-segment relations with exact same-sketch source projections as immutable references; persistent dimensional numeric controls in millimeters or radians. Explicit solve/rebuild may move connected owned geometry. Native construction anchors, source geometry, relation intent/formulas, profile/feature IDs and consumer links remain retained; initial value alone is not proof of reactive driving and no globally constrained-state claim is made.",
                error is DomainException { Error.code: "CONSTRAINT_PARAMETER_UNAVAILABLE", Error.details: { } details } ? Wire.Element(new { parameter_read_failure = details }) : null);
        }
    }
    /// <summary>
    /// Lists the part features that consume any profile of this sketch, sorted case-insensitively
    /// so that receipts compare stably.
    /// </summary>
    private static string[] Consumers(NativeSketchConstraintState.Snapshot state)
    {
        var profiles = state.Sketch.Profiles.EnumerateArray().Select(p => p.GetProperty("profile_id").GetString()!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var features = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each content object is tested against every feature type independently, and the
        // case-insensitive set drops repeated IDs.
        foreach (var id in state.Part.Contents)
        {
            var extrude = id.GetObjectOfType<ExtrudeFeature>();
            if (extrude is not null && profiles.Contains(Key(extrude.ProfileID))) features.Add(Key(id));
            var revolve = id.GetObjectOfType<RevolveFeature>();
            if (revolve is not null && profiles.Contains(Key(revolve.ProfileID))) features.Add(Key(id));
            var sweep = id.GetObjectOfType<ExtrudeAlongPathFeature>();
            if (sweep is not null && profiles.Contains(Key(sweep.ProfileID))) features.Add(Key(id));
            var loft = id.GetObjectOfType<LoftFeature>();
            // A loft is a consumer through its main profile or through any of its sections.
            if (loft is not null)
            {
                if (profiles.Contains(Key(loft.ProfileID))) features.Add(Key(id));
                for (int i = 0; i < loft.SectionsCount; i++)
                {
                    var section = loft.GetSection(i);
                    if (section is not null && profiles.Contains(Key(section.ID))) features.Add(Key(id));
                }
            }
        }
        return features.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Checks cancellation, then measures the receipt exactly as it will be serialized and refuses
    /// anything above 245760 bytes.
    /// </summary>
    private static void Bytes(Result result, Action cancel)
    {
        cancel();
        Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 245760,
            "RESPONSE_LIMIT_EXCEEDED", "The actual native sketch receipt exceeds transport bytes.");
    }
    /// <summary>
    /// True when a request fixes the center of an owned, whole, non-reference native circle.
    /// Execute then sends such requests through the editor route and never through the persistent
    /// route.
    /// </summary>
    private static bool EditorCircleCenterFix(SketchConstraintSpec[] specs, NativeSketchMembers.Snapshot inputs) =>
        specs.Any(spec => spec.Kind == "fix_point" && spec.FirstPoint == "center" &&
            inputs.Members.Any(member => Key(member.Id).Equals(spec.First, StringComparison.OrdinalIgnoreCase) &&
                member.Owned && !member.ReferenceOnly && member.Id == member.ObjectId && member.Segment is null &&
            ((member.NativeType == "kCircArc" && member.Curve.Kind == "circle"))));
    /// <summary>
    /// Returns null when any input member is not owned or is reference-only, which selects the
    /// editor route. Otherwise it proves that the sketch is outside the editor and still bound to
    /// the recorded owner document, and returns the complete relation baseline for the persistent
    /// route.
    /// </summary>
    private static NativeSketchRelations.Baseline PersistentBaseline(
        NativeSketchConstraintState.Snapshot before, Action cancel)
    {
        if (!before.Inputs.Members.All(member => member.Owned && !member.ReferenceOnly)) return null;
        var sketch = before.Sketch.Sketch;
        var owner = sketch.DbEntity.Document;
        // The sketch, the part body and both recorded context IDs must all name the same owner
        // document.
        Need(!sketch.IsInEditMode && owner is not null && !owner.ID.IsNull &&
            (before.Part.Body.DbEntity.Document?.ID == owner.ID) &&
            NativeSketchConstraintState.Same(before.Inputs.Stored.GetProperty("owner_document_id").GetString(), Key(owner.ID)) &&
            NativeSketchConstraintState.Same(before.Inputs.Stored.GetProperty("member_context_document_id").GetString(), Key(owner.ID)),
            "CONSTRAINT_SCOPE_MISMATCH", "The persistent relation route requires its exact outside-editor sketch/owner/input context.");
        using var manager = NativeSketchMembers.Manager(sketch, false);
        Need(manager.DocumentId == owner.ID && manager.PlanarSketchId == sketch.ID && !manager.ScopeId.IsNull,
            "CONSTRAINT_SCOPE_MISMATCH", "The persistent manager lost its exact current sketch scope.");
        // Here too a null inventory throws instead of being taken as an empty baseline.
        var keys = manager.GetAllConstraints() ?? throw new DomainException("CONSTRAINTS_UNAVAILABLE",
            "The persistent pre-add inventory is unavailable, not observed empty.");
        var baseline = NativeSketchRelations.Capture(manager, before.Inputs, cancel, keys);
        // The freshly captured relations must be complete and equivalent to the snapshot's
        // relations, so nothing may have changed since Resolve.
        Need(baseline.Complete && ModelFeatureReorderState.Equivalent(baseline.Relations, before.Relations, cancel),
            "PRECONDITION_FAILED", "The exact complete persistent relation baseline changed before AddConstraint.");
        return baseline;
    }

    /// <summary>
    /// Runs the write. The order is: resolve, probe the receipt size, choose the route, re-resolve
    /// and compare tokens, start the undo tracker, write and solve, rebuild, verify, and commit.
    /// Every exception is routed through Fail.
    /// </summary>
    internal static Result Execute(
        ModifyArguments args,
        DocumentState state,
        WriteJob job,
        ReadContext context,
        JsonLog log)
    {
        // The body handle is read from the request, and the receipt reports a change whenever the
        // result handle differs from it.
        var source = new EntityRef(args.BridgeId, args.DocumentId, args.Operations[0].Handles.Single());
        NativeSketchConstraintState.Snapshot before = null;
        EntityRef current = null;
        McUndoPoint tracker = null;
        // Set once the undo tracker starts. From then on Fail reports WRITE_OUTCOME_UNKNOWN
        // instead of the original error code.
        var started = false;
        var editing = false;
        var persistentAdd = false;
        var nativeVariableSetterReportedFalse = false;
        NativeSketchConstraintState.Control selected = null;
        NativeSketchRelations.Baseline writeBaseline = null;
        NativeSketchCorrespondence.Markers nativeMarkers = null;
        NativeSketchCorrespondence.Mapping enteredMapping = null;
        // Holds the last checkpoint name, which Fail reports as the stage where the error
        // happened.
        var stage = "preparation";
        Multicad.Mc3D.PlanarSketch activeEditor = null;
        var added = new List<McObjectId>();
        var submittedRelations = new List<McObjectId>();
        JsonElement? correspondenceReceipt = null;
        NativeSketchConstraintState.Snapshot literalExpectedBefore = null;
        NativeSketchEditorSolve.Pending pendingLiteralSolve = null;
        NativeSketchEditorSolve.Transition completedLiteralTransition = null;
        // Records the stage before a native call and logs it, so a crash or hang can be traced to
        // the step that was entered last.
        void At(string value)
        {
            stage = value;
            log.Write(job.Operation, job.OriginalRequestId, "native_sketch_checkpoint", 0, value, job.OperationId);
        }
        // Does nothing unless an edit session was recorded as open. It closes the live editor
        // wrapper when one was obtained and the selected sketch otherwise, then checks that
        // neither is still in edit mode.
        void ExitEditor()
        {
            if (!editing) return;
            var active = activeEditor ?? before.Sketch.Sketch;
            Need(active.ExitEditMode(), "MODEL_UPDATE_FAILED", "Native sketch edit mode did not close.");
            // Cleared only after ExitEditMode has returned true, so a failed close is reported and
            // a later retry is still possible.
            editing = false;
            Need(!active.IsInEditMode && !before.Sketch.Sketch.IsInEditMode,
                "MODEL_UPDATE_FAILED", "Native sketch edit mode remains active.");
        }
        // Clears the field before stopping, so a second call does nothing. Dispose runs even when
        // Stop throws.
        void StopTracker()
        {
            var owned = tracker;
            tracker = null;
            if (owned is null) return;
            try { owned.Stop(); }
            finally { owned.Dispose(); }
        }
        // Once the job has recorded a committed result, that result wins and a later error cannot
        // turn it into a failure.
        Result Fail(Exception error)
        {
            if (job.CommittedResult is { } committed) return committed;
            Exception cleanup = null;
            // Cleanup runs even after a failure. The first cleanup error is kept and also makes
            // the outcome unknown.
            try { ExitEditor(); }
            catch (Exception exit) { cleanup = exit; }
            try { StopTracker(); }
            catch (Exception stop) { cleanup ??= stop; }
            var material = started || cleanup is not null;
            // Cancellation maps to CANCELLED, domain errors keep their own code, and anything else
            // becomes SKETCH_CONSTRAINT_WRITE_FAILED.
            var code = error is DomainException domain ? domain.Error.code : error is OperationCanceledException ? "CANCELLED" : "SKETCH_CONSTRAINT_WRITE_FAILED";
            object details = ModelRepresentationDiagnostics.Error(code, stage, error.Message,
                before is null ? null : Key(before.Part.Body.ID), selected is null ? null : Key(selected.Constraint),
                cleanup is null ? null : cleanup.Message,
                new
                {
                    body_ref = current, sketch_id = before is null ? null : Key(before.Sketch.Sketch.ID),
                    native_add_route = persistentAdd ? "persistent_auto_outside_editor" : "editor_or_existing_control",
                    added_constraint_ids = added.Select(Key).ToArray(), submitted_constraint_ids = submittedRelations.Select(Key).ToArray(),
                    native_item_correspondence = correspondenceReceipt,
                    verification_details = (error as DomainException)?.Error.details
                }, source.handle);
            // Before the tracker starts, the original code and "not_started" are returned. After
            // it starts, the answer is always WRITE_OUTCOME_UNKNOWN with status "unknown", because
            // constraints or geometry may already have changed.
            return job.Error(material ? "WRITE_OUTCOME_UNKNOWN" : code,
                material ? "Native sketch solver state is unverified; constraints or geometry changes may remain. No rollback is claimed." : error.Message,
                material ? "unknown" : "not_started", context, details)
                with
            {
                warnings = ["ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id."]
            };
        }
        // Builds the success receipt. With project set, it builds a size probe instead, using a
        // fixed 16-character handle, GUID-form IDs, every optional warning and a 5120-character
        // details reservation, so Bytes can measure it before any setter runs.
        Result Result(NativeSketchConstraintState.Snapshot after, SketchConstraintChange[] changes, bool project = false,
            bool storageChanged = false, object details = null)
        {
            var result = current ?? new EntityRef(args.BridgeId, args.DocumentId, project ? "FFFFFFFFFFFFFFFF" : after.Part.Representation.Handle.ToString());
            // The probe always counts as changed, so the deleted and created lists are included in
            // its measured size.
            var changed = project || source.handle != result.handle;
            var warnings = new List<string> { "ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.", Warning };
            warnings.AddRange(after.Part.Warnings);
            if (nativeVariableSetterReportedFalse)
                warnings.Add("NATIVE_VARIABLE_SETTER_REPORTED_FALSE: The expression setter returned false; the exact requested literal control, solved geometry and retained rebuilt part were independently verified.");
            // Warns when any correspondence item, in any phase, has an original_id that differs
            // from its current_id, which means the editor renumbered inputs or relations.
            if (correspondenceReceipt is { } correspondence &&
                correspondence.EnumerateObject().Any(phase => phase.Value.GetProperty("items").EnumerateArray()
                    .Any(item => !NativeSketchConstraintState.Same(item.GetProperty("original_id").GetString(), item.GetProperty("current_id").GetString()))))
                warnings.Add("NATIVE_SKETCH_MEMBER_IDS_UPDATED: The native editor updated sketch input or relation IDs through observed native bindings; inspect current history for persistent input and relation IDs.");
            if (project)
                warnings.AddRange(["NATIVE_SOLID_VALIDITY_UNAVAILABLE: Native B-rep validation was unavailable; inspect the rebuilt part visually.", "SKETCH_CONSTRAINT_INVENTORY_UNAVAILABLE: Native sketch constraints could not be enumerated. This is not an empty-network or complete constraint-preservation claim; actual sketch geometry, source/feature identities and owning drivers remain checked. This readonly observation does not itself request a setter or solver.", "NATIVE_STORAGE_PRESERVATION_UNVERIFIED: Current selected native control/construction storage observations changed after solve. Actual owner/identity paths and all previously observed user XData, Field status, unrelated records and foreign references remain checked; changed directly bound opaque payload or newly owned storage is not classified as a cache or certified preserved. Bounded actual differences are reported. Inspect the rebuilt part; Undo/rollback is not guaranteed."]);
            else if (storageChanged)
                warnings.Add("NATIVE_STORAGE_PRESERVATION_UNVERIFIED: Current selected native control/construction storage observations changed after solve. Actual owner/identity paths and all previously observed user XData, Field status, unrelated records and foreign references remain checked; changed directly bound opaque payload or newly owned storage is not classified as a cache or certified preserved. Bounded actual differences are reported. Inspect the rebuilt part; Undo/rollback is not guaranteed.");
            // The add routes leave selected null and return the generic modified-entities output
            // with the list of planned or verified changes.
            if (selected is null)
                return NanoCAD.Contracts.Result.Ok(job.OriginalRequestId, new ModifiedEntities(args.OperationId, "committed", false,
                    [result], changed ? [source] : [], changed ? [result] : [], [], "not_guaranteed", null, null, null, changes),
                    context, [.. warnings.Distinct()]);
            // Rereads the control from the after snapshot by its constraint ID, because the member
            // ID may differ after the solve. The probe uses the original member instead.
            var memberId = project ? selected.Member : NativeSketchConstraintState.ControlOf(after, Key(selected.Constraint), job.CheckCancellation).Member;
            var write = (ModelSketchConstraintParameterSpec)args.Operations[0];
            ModelSketchConstraintParameterChange receipt = new(
                0, source, result, Key(after.Part.Body.ID), Sketch(args),
                Key(selected.Constraint), Key(selected.Variable), Key(memberId), selected.Kind,
                selected.Value, write.Value, selected.Kind == "angle" ? "radians" : "millimeters",
                selected.Expression, write.Value, null, null,
                [.. after.Sketch.Profiles.EnumerateArray().Select(p => p.GetProperty("profile_id").GetString()!)],
                Consumers(after), changed,
                storageChanged ? "unverified_native_storage_changes" : "exact_observed_storage",
                project ? Wire.Element(new { reservation = new string('X', 5120) }) : details is null ? null : Wire.Element(details));
            return NanoCAD.Contracts.Result.Ok(job.OriginalRequestId, new ModelSketchConstraintParameterOutput(args.OperationId, "committed", false,
                [result], changed ? [source] : [], changed ? [result] : [], [], "not_guaranteed", [receipt]), context,
                [.. warnings.Distinct()]);
        }
        try
        {
            // The first snapshot is taken in a transaction that closes right away, so no
            // transaction stays open across the native setters.
            using (var transaction = state.Document.Database.TransactionManager.StartTransaction())
                before = Resolve(args, state, transaction, job.CheckCancellation);
            // A control write becomes a single spec, and this is also where selected is assigned.
            // Its kind may become "length", as decided by ControlSpec.
            SketchConstraintSpec[] specs = args.Operations[0] is SketchConstraintsEdit edit ? edit.Constraints :
                [ControlSpec(selected = NativeSketchConstraintState.ControlOf(before, ((ModelSketchConstraintParameterSpec)args.Operations[0]).ConstraintId, job.CheckCancellation),
                    ((ModelSketchConstraintParameterSpec)args.Operations[0]).Value)];
            var planned = specs.Select(s => new SketchConstraintChange(Sketch(args), "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}", s.Kind, s.First, s.Second,
                "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}", s.Value, s.Third)).ToArray();
            // Refuses a receipt that could exceed the transport limit before anything is written.
            Bytes(Result(before, planned, true), job.CheckCancellation);
            var editorCenterFix = EditorCircleCenterFix(specs, before.Inputs);
            if (selected is null)
            {
                // A circle-center fix always uses the editor route. Otherwise the persistent route
                // is chosen whenever PersistentBaseline returns a baseline.
                writeBaseline = editorCenterFix ? null : PersistentBaseline(before, job.CheckCancellation);
                persistentAdd = writeBaseline is not null;
                if (!persistentAdd)
                {
                    At("native_marker_capture_before");
                    // The markers are captured before entering the editor, so the IDs seen inside
                    // the editor can be mapped back to the persistent inputs and relations.
                    nativeMarkers = NativeSketchCorrespondence.Capture(before.Inputs, before.Relations, job.CheckCancellation);
                }
            }
            // A second full Resolve in a new transaction must reproduce the same token, which
            // catches changes made between planning and the first setter.
            using (var verify = state.Document.Database.TransactionManager.StartTransaction())
                Need(Resolve(args, state, verify, job.CheckCancellation).Token == before.Token, "PRECONDITION_FAILED", "Native sketch state changed before its first setter.");
            job.CheckCancellation();
            // Starting the tracker marks the boundary after which Fail treats every error as an
            // unknown outcome.
            tracker = new McUndoPoint(false);
            tracker.Start();
            started = true;
            if (selected is null && persistentAdd)
            {
                // Repeats the baseline proof right before AddConstraint. It throws when the
                // relations changed and fails here when the members are no longer all owned.
                Need(writeBaseline is not null && PersistentBaseline(before, job.CheckCancellation) is not null,
                    "CONSTRAINT_BASELINE_CHANGED", "The persistent pre-write baseline is unavailable.");
                var manager = NativeSketchMembers.Manager(before.Sketch.Sketch, false);
                try
                {
                    // Run before the batch and after every add, so any move into edit mode or any
                    // change of scope or network type stops the batch immediately.
                    void Scope()
                    {
                        if (before.Sketch.Sketch.IsInEditMode) editing = true;
                        Need(!editing, "CONSTRAINT_SCOPE_MISMATCH", "The persistent relation route unexpectedly entered sketch edit mode.");
                        NativeSketchMembers.RequireManagerScope(manager, before.Sketch.Sketch, before.Sketch.Sketch.DbEntity.Document, false);
                        Need(Key(manager.ScopeId) == writeBaseline.Relations.GetProperty("scope_id").GetString() &&
                            manager.ConstraintsNetworkType.ToString() == writeBaseline.Relations.GetProperty("network").GetString(),
                            "CONSTRAINT_SCOPE_MISMATCH", "Persistent AddConstraint changed its actual native scope/network.");
                    }
                    Scope();
                    foreach (var spec in specs)
                    {
                        job.CheckCancellation();
                        using var info = NativeSketchMembers.Info(spec, before.Inputs);
                        At("persistent_constraint_add_before");
                        var constraint = manager.AddConstraint(info, false);
                        // Non-null IDs are recorded before the check, so a later failure still
                        // lists every relation that was already submitted.
                        if (!constraint.IsNull) submittedRelations.Add(constraint);
                        Need(!constraint.IsNull, "CONSTRAINT_REJECTED", "The persistent sketch manager returned no relation ID.");
                        Scope();
                    }
                    At("native_solve_before");
                    // One grouped solve runs after all adds instead of one solve per add.
                    Need(before.Sketch.Sketch.ApplyConstraints(true), "CONSTRAINT_SOLVE_FAILED",
                        "The persistent native sketch refused its grouped solve.");
                }
                finally { manager?.Dispose(); }
            }
            else if (selected is null)
            {
                Need(nativeMarkers is not null, "SKETCH_CORRESPONDENCE_UNAVAILABLE", "Pre-entry native marker receipts are unavailable.");
                // Set before entering, so a failure during entry still makes Fail try to close the
                // editor.
                editing = true;
                At("native_editor_entry_before");
                Need(before.Sketch.Sketch.EnterEditMode(), "SKETCH_EDIT_UNAVAILABLE", "Native sketch edit mode is unavailable.");
                var sheet = McDocumentsManager.GetActiveSheet();
                Need(sheet is not null && !sheet.ID.IsNull, "CONSTRAINT_SCOPE_MISMATCH", "The active sketch edit sheet is unavailable.");
                var activeId = Service.GetActiveEditSketchID();
                activeEditor = Service.GetActiveEditSketch();
                // The active editable sketch must be the selected sketch, carry the same ID, be in
                // edit mode and belong to the same owner document. Otherwise the adds could land
                // in another sketch.
                if (activeEditor is null || activeId != before.Sketch.Sketch.ID || activeEditor.ID != activeId || !activeEditor.IsInEditMode ||
                    activeEditor.DbEntity.Document?.ID != before.Sketch.Sketch.DbEntity.Document.ID)
                    throw new DomainException("CONSTRAINT_SCOPE_MISMATCH", "The SDK active editable sketch/ID does not identify the selected native sketch and its permanent owner.", false,
                        new { stage = "active_editable_sketch_observation", selected_sketch_id = Key(before.Sketch.Sketch.ID), selected_owner_document_id = Key(before.Sketch.Sketch.DbEntity.Document.ID),
                            edit_sheet_id = Key(sheet.ID), actual_active_sketch_id = activeId.IsNull ? null : Key(activeId), actual_editable_wrapper_id = activeEditor is null ? null : Key(activeEditor.ID),
                            actual_editable_owner_document_id = activeEditor?.DbEntity.Document is { } owner ? owner.ID.ToString() : null, actual_edit_mode = activeEditor?.IsInEditMode });
                using var manager = NativeSketchMembers.Manager(activeEditor, true);
                var keys = manager.GetAllConstraints() ?? throw new DomainException("CONSTRAINTS_UNAVAILABLE",
                    "The actual editor sketch baseline is unavailable, not observed empty.");
                NativeSketchMembers.Snapshot baseline;
                using (var transaction = state.Document.Database.TransactionManager.StartTransaction())
                    baseline = NativeSketchMembers.Capture(activeEditor, state, transaction, job.CheckCancellation, manager, keys);
                var relations = NativeSketchConstraintState.Relations(manager, job.CheckCancellation, null, keys);
                // Maps the pre-entry markers to the IDs inside the editor. The mapping is reused
                // for the comparison below and for translating each spec.
                enteredMapping = NativeSketchCorrespondence.Resolve(nativeMarkers, baseline, relations,
                    job.CheckCancellation, "editor_before_add", true, manager);
                correspondenceReceipt = Wire.Element(new { entered = enteredMapping.Receipt });
                writeBaseline = NativeSketchRelations.Capture(manager, baseline, job.CheckCancellation, keys);
                var comparisonInput = NativeSketchCorrespondence.Inputs(before.Inputs, enteredMapping, job.CheckCancellation);
                var comparisonRelations = NativeSketchCorrespondence.Relations(before.Relations, enteredMapping, job.CheckCancellation);
                // Translates the persistent inputs and relations into editor IDs and collects the
                // editor relations that correspond to relations that existed before entry.
                var priorIds = NativeSketchRelations.Retained(NativeSketchRelations.Capture(comparisonRelations, comparisonInput,
                    job.CheckCancellation), writeBaseline.Relations, baseline, job.CheckCancellation, true).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Any editor relation without a prior counterpart must be a GeomFix on a witnessed
                // construction point. For example, a fix that entry added to a construction point
                // passes, while any other new relation fails.
                foreach (var row in writeBaseline.Relations.GetProperty("constraints").EnumerateArray().Where(row => !priorIds.Contains(row.GetProperty("id").GetString())))
                    Need(row.GetProperty("type").GetString() is "GeomFix" && row.GetProperty("first") is { ValueKind: JsonValueKind.Object } first &&
                        baseline.Construction.Any(point => Key(point.Id) == first.GetProperty("object_id").GetString()),
                        "CONSTRAINT_BASELINE_CHANGED", "Editor entry created a relation outside its witnessed native construction point.");
                foreach (var spec in specs)
                {
                    // Member IDs in the request are rewritten to the editor IDs before the
                    // relation info is built.
                    var mapped = NativeSketchCorrespondence.Spec(spec, enteredMapping);
                    job.CheckCancellation();
                    using var info = NativeSketchMembers.Info(mapped, baseline);
                    At("constraint_add_before");
                    var constraint = manager.AddConstraint(info, false);
                    if (!constraint.IsNull) submittedRelations.Add(constraint);
                    Need(!constraint.IsNull, "CONSTRAINT_REJECTED", "The native editor sketch manager returned no relation ID.");
                    // After each add, the same sketch must still be active and the batch context
                    // must still hold.
                    Need(Service.GetActiveEditSketchID() == activeEditor.ID, "CONSTRAINT_SCOPE_MISMATCH", "The active editable sketch changed during its relation batch.");
                    NativeSketchMembers.RequireEditBatchContext(manager, activeEditor, sheet);
                }
                At("native_solve_before");
                Need(manager.ApplyAllConstraints(), "CONSTRAINT_SOLVE_FAILED", "The native editor sketch manager refused its grouped solve.");
                // The editor is closed only after its grouped solve, before the rebuild.
                ExitEditor();
            }
            else
            {
                var requested = ((ModelSketchConstraintParameterSpec)args.Operations[0]).Value;
                // Parses invariantly, so "12.5" is read the same way under any culture, and then
                // compares with the requested value within the Near tolerance.
                bool NearNumeric(string expression)
                {
                    if (!double.TryParse(expression, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return false;
                    return ModelParameterSnapshot.Near(parsed, requested);
                }
                using (var manager = NativeSketchMembers.Manager(before.Sketch.Sketch, false))
                using (var info = manager.GetConstraintInfo(selected.Constraint))
                {
                    var variable = manager.GetConstraintParamId(selected.Constraint);
                    // The relation must still be dimensional, of the same type, with the same
                    // variable, value and expression. A parameter ID may be absent, but when
                    // present it must equal the selected variable.
                    Need(info is not null && info.IsDimensional && info.Type == NativeSketchMembers.Type(selected.Kind) &&
                        info.VarId == selected.Variable && (variable.IsNull || variable == selected.Variable) &&
                        ModelParameterSnapshot.Near(info.Param, selected.RelationValue) &&
                        info.VarExpression == selected.RelationExpression,
                        "PRECONDITION_FAILED", "The actual persistent dimensional relation/literal binding changed before its variable setter.");
                }
                var owner = before.Part.Body.DbEntity.Document;
                using (var variables = owner.GetDocumentVariablesManager(Constraint2dNetType.DraftingStandard))
                {
                    Need(variables is not null && variables.DocumentId == owner.ID && variables.ConstraintsNetworkType == Constraint2dNetType.DraftingStandard,
                        "CONSTRAINT_SCOPE_MISMATCH", "The exact owning MCS variable manager is unavailable before the literal setter.");
                    var inventory = variables.GetAllVariables();
                    // The variable must appear exactly once in the owner's DraftingStandard
                    // inventory.
                    Need(inventory is not null && inventory.Count(id => id == selected.Variable) == 1,
                        "CONSTRAINT_PARAMETER_UNAVAILABLE", "The exact selected variable is not unique in its owner MCS inventory.");
                    var info = variables.GetVariableInfo(selected.Variable);
                    var host = variables.GetVariableHostObjectId(selected.Variable);
                    // The name, type, expression, current value and host must all match what the
                    // snapshot recorded, so the setter edits exactly the variable that was read.
                    Need(info is not null && info.Name == selected.VariableState.GetProperty("name").GetString() &&
                        info.Type.ToString() == selected.VariableState.GetProperty("type").GetString() &&
                        info.Expression == selected.Expression && variables.GetVariableValue(selected.Variable, out var currentValue) &&
                        ModelParameterSnapshot.Near(currentValue, selected.Value) &&
                        NativeSketchConstraintState.Same(host.IsNull ? null : Key(host), selected.VariableState.GetProperty("host_object_id").GetString()),
                        "PRECONDITION_FAILED", "The exact owning variable metadata/literal/value/host changed before its setter.");
                    At("control_literal_set_before");
                    // The "R" format writes a round-trip literal such as "12.5". A false return is
                    // recorded as a warning instead of an error, because the readback below
                    // decides success.
                    nativeVariableSetterReportedFalse = !variables.SetVariableExpression(selected.Variable,
                        requested.ToString("R", CultureInfo.InvariantCulture));
                    At("control_literal_update_before");
                    McObjectManager.UpdateAll();
                    // Reread after UpdateAll. Both the expression and the evaluated value must now
                    // equal the requested number.
                    info = variables.GetVariableInfo(selected.Variable);
                    Need(info is not null && info.Name == selected.VariableState.GetProperty("name").GetString() &&
                        info.Type.ToString() == selected.VariableState.GetProperty("type").GetString() &&
                        NearNumeric(info.Expression) &&
                        variables.GetVariableValue(selected.Variable, out var updatedValue) && ModelParameterSnapshot.Near(updatedValue, requested),
                        "CONSTRAINT_PARAMETER_REJECTED", "The variable-expression setter did not establish the requested numeric literal on the exact existing MCS variable.");
                }
                At("native_solve_before");
                // Sketches with an owned spline are solved through the editor path, which returns
                // a pending solve. Other sketches get a direct explicit solve.
                if (NativeSketchEditorSolve.HasOwnedSpline(before.Sketch.Sketch, job.CheckCancellation))
                {
                    pendingLiteralSolve = NativeSketchEditorSolve.Solve(before.Sketch.Sketch, state, before, job.CheckCancellation);
                    correspondenceReceipt = pendingLiteralSolve.Receipt;
                }
                else Need(before.Sketch.Sketch.ApplyConstraints(true), "CONSTRAINT_SOLVE_FAILED", "Native explicit sketch solve failed.");
            }
            if (pendingLiteralSolve is null)
            {
                // The sketch entity and all objects are updated before the part rebuild, and all
                // objects are updated again afterwards so that dependent geometry reflects the
                // rebuild.
                before.Sketch.Sketch.DbEntity.Update();
                McObjectManager.UpdateAll();
                At("native_rebuild_before");
                Need(before.Part.Body.RebuildPart(), "MODEL_UPDATE_FAILED", "Native retained part rebuild failed.");
                McObjectManager.UpdateAll();
                At("native_rebuild_returned");
            }
            // A literal setter may finish owned spline geometry after grouped
            // solve. Defer this cached proof until its exact native completion.
            if (pendingLiteralSolve is not null)
            {
                // Prepares the view refresh and preserves transparency before committing, then
                // stops the tracker before the deferred completion runs.
                McObjectManager.UpdateAll();
                ModelViewFollowers.PrepareStandaloneRefresh(before.Part.Body, before.Part.Views, job.CheckCancellation);
                NativeSketchEditorSolve.PreserveTransparency(pendingLiteralSolve, state, job.CheckCancellation);
                job.CheckCancellation();
                job.BeginCommit();
                StopTracker();
                // The deferred step completes the solve, remaps the selected control and the specs
                // through the final mapping, verifies, and records the commit. Its errors are
                // handled by Fail.
                return NativePostCommandVerification.Defer(job, () =>
                {
                    At("native_post_command_completion_before");
                    var transition = NativeSketchEditorSolve.Complete(pendingLiteralSolve, state, job.CheckCancellation);
                    completedLiteralTransition = transition;
                    // Only the entered, applied and persistent phases of the transition receipt
                    // are kept.
                    correspondenceReceipt = Wire.Element(new
                    {
                        entered = transition.Receipt.GetProperty("entered"), applied = transition.Receipt.GetProperty("applied"),
                        persistent = transition.Receipt.GetProperty("persistent")
                    });
                    Need(selected is not null, "CONSTRAINT_PARAMETER_UNAVAILABLE",
                        "The original selected literal control is unavailable for final native correspondence.");
                    // The expected literal is re-derived across the transition, and its state is
                    // what verification compares against.
                    selected = NativeSketchSolveExpected.Literal(selected, [transition], job.CheckCancellation);
                    literalExpectedBefore = selected.State;
                    specs = specs.Select(spec => NativeSketchCorrespondence.Spec(spec, transition.Mapping)).ToArray();
                    var (after, changes, storageChanged, details) = Verify();
                    // The false flag differs from the immediate path, which verifies views with
                    // true.
                    ModelViewFollowers.Verify(after.Part.Body, before.Part.Views, job.CheckCancellation, false);
                    job.CheckCancellation();
                    var resultValue = Result(after, changes, storageChanged: storageChanged, details: details);
                    Bytes(resultValue, job.CheckCancellation);
                    job.RecordCommit(resultValue);
                    At("commit_recorded");
                    return resultValue;
                }, Fail);
            }
            // Verification runs once before BeginCommit and again after the tracker stops. The
            // second result is the one reported and recorded.
            var (committed, committedChanges, committedStorageChanged, committedDetails) = Verify();
            ModelViewFollowers.Verify(committed.Part.Body, before.Part.Views, job.CheckCancellation, true);
            job.CheckCancellation();
            job.BeginCommit();
            StopTracker();
            (committed, committedChanges, committedStorageChanged, committedDetails) = Verify();
            var outputValue = Result(committed, committedChanges,
                storageChanged: committedStorageChanged, details: committedDetails);
            // The real receipt is measured again, because its contents can differ from the probe.
            Bytes(outputValue, job.CheckCancellation);
            // Once the result is recorded, Fail returns this committed result even if a later step
            // throws.
            job.RecordCommit(outputValue);
            At("commit_recorded");
            return outputValue;
        }
        catch (Exception error) { return Fail(error); }
    }
}
