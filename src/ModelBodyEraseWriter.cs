/*
 * Execution has two phases, a planning pass and a write pass. Capture is the planning pass, and
 * Preflight, ReadAssessment and Execute all share it. It checks every selected handle and gathers
 * each native model root together with the history items it owns. It rejects the batch when
 * retained native objects depend on that scope, then previews the erases of the remaining ordinary
 * targets. Execute rebuilds the plan and erases the roots through their owning Mc3dSolid under an
 * undo point. It then erases the ordinary targets in a second transaction and defers verification.
 * The locals started, stage and tracker decide how Fail reports a failure.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelBodyEraseWriter
{
    /// <summary>
    /// DoesNotReturnIf(false) lets the compiler treat the checked condition as true after the call,
    /// so later lines can dereference values such as e or item without a null check.
    /// </summary>
    static void Need([DoesNotReturnIf(false)] bool ok, string code, string message, object? details = null)
    { if (!ok) throw new DomainException(code, message, false, details); }

    /// <summary>Whole native model erase: selected current representations erase through their native owners. Source erase remains an independent disjoint batch.</summary>
    internal static bool Handles(ModifyArguments args, DocumentState state, Transaction tx)
    {
        // Batches with no erase operation are never claimed here, so another writer handles them.
        if (!args.Operations.Any(op => op is EraseSpec)) return false;
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both assembly names must be loaded, matched case-insensitively, before HasNative runs.
        return assemblies.Contains("mapimgd") && assemblies.Contains("MapiBaseTypes") && HasNative(args, state, tx);
    }
    /// <summary>
    /// NoInlining keeps this body, which references Multicad types, compiled on its own, so it is
    /// only JIT-compiled once the assembly check in Handles passes.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool HasNative(ModifyArguments args, DocumentState state, Transaction tx)
    {
        var doc = McDocument.ActiveDocument; if (doc is null) return false;
        // The method returns true at the first selected handle that is a Solid3d with a Multicad
        // body that is not an alien solid. Handles that are not solids are skipped.
        foreach (var handle in args.Operations.OfType<EraseSpec>().SelectMany(static op => op.Handles))
        { var id = CadStructureWriter.Find(state.Document.Database, handle); if (tx.GetObject(id, OpenMode.ForRead) is not Solid3d) continue;
          var model = McObjectId.FromHandle(id.Handle.Value, doc.ID); if (!model.IsNull && model.GetObjectOfType<Mc3dSolid>() is not null && model.QueryObjectType() != typeof(Mc3dAlienSolid)) return true; }
        return false;
    }
    /// <summary>
    /// Contents holds the history items owned by Body, meaning the body itself or items whose
    /// HostSolidID is the body.
    /// </summary>
    sealed record Root(string Handle, ObjectId Representation, Mc3dSolid Body, McObjectId[] Contents);
    /// <summary>
    /// Scope holds only the native items, excluding explicit selections. RawTargets keeps the
    /// ObjectId for each handle so erased state can be checked after the native erase. Ordinary
    /// holds one EraseSpec per handle that is not native.
    /// </summary>
    sealed record Plan(Root[] Roots, string[] Targets, Dictionary<string, ObjectId> RawTargets, McObjectId[] Scope, ModifyArguments Ordinary)
    { internal McObjectId[] AutoErasedInputs { get; init; } = Array.Empty<McObjectId>(); }

    /// <summary>
    /// Every rule violation throws, so any plan that is returned has passed all checks. The cancel
    /// callback is invoked inside each loop.
    /// </summary>
    static Plan Capture(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        Need(args.TargetSpace == "model", "OUT_OF_SCOPE", "Whole native model deletion requires Model Space.");
        Need(args.Operations.All(static op => op is EraseSpec), "INVALID_OPERATION_ORDER", "Batch whole-model erasures separately from other edits; all selected erase targets can share one request.");
        var drawing = ModelProfileDiscovery.DrawingDocument(state); var db = state.Document.Database;
        var space = CadWriteSpace.Resolve(db, tx, "model");
        // Handles repeated across operations are reduced to one, compared ordinally, in order of
        // first appearance.
        var targets = args.Operations.SelectMany(static op => op.Handles).Distinct(StringComparer.Ordinal).ToArray();
        var roots = new List<Root>(); var explicitlySelected = new HashSet<McObjectId>();
        var rawTargets = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
        foreach (var handle in targets)
        {
            cancel(); var id = CadStructureWriter.Find(db, handle);
            var e = tx.GetObject(id, OpenMode.ForRead) as Entity;
            // The entity must belong directly to the model space block record, so nested or
            // paper-space entities are rejected.
            Need(e is not null && e.OwnerId == space, "OUT_OF_SCOPE", "Erase selects existing top-level entities in the requested Model Space.", new { handle });
            rawTargets.Add(handle, id);
            var layer = (LayerTableRecord)tx.GetObject(e.LayerId, OpenMode.ForRead);
            Need(!layer.IsLocked && !layer.IsDependent, "LAYER_UNAVAILABLE", "The selected entity's layer is locked or externally owned.", new { handle });
            var authoritativeId = McObjectId.FromHandle(id.Handle.Value, drawing.ID);
            // Every target with a Multicad identity is recorded, native or not, so the dependency
            // checks treat it as going away too.
            if (!authoritativeId.IsNull) explicitlySelected.Add(authoritativeId);
            // The type test is exact, so classes derived from Solid3d take the ordinary path.
            if (e.GetType() != typeof(Solid3d)) continue;
            var model = McObjectId.FromHandle(id.Handle.Value, drawing.ID);
            // Alien solids, and solids without a Multicad body, stay ordinary targets.
            if (model.IsNull || model.QueryObjectType() == typeof(Mc3dAlienSolid)) continue;
            var body = model.GetObjectOfType<Mc3dSolid>(); if (body is null) continue;
            Need(body.ID == model, "OBJECT_IDENTITY_MISMATCH", "The selected native model owner is unavailable.", new { handle });
            // The selected entity must be the model's current representation, so an older
            // representation of the same model is rejected.
            Need(ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel) == id, "OBJECT_IDENTITY_MISMATCH", "Select the unique current representation of the complete native model.", new { handle });
            var owner = body.HostBooleanFeatureID;
            // A body hosted by a Boolean feature is an operand and cannot be erased as a whole
            // model.
            Need(owner.IsNull, "OUT_OF_SCOPE", "Select a standalone complete model rather than an operand owned by another Boolean feature.", new { handle });
            var doc = ModelProfileDiscovery.OwnerDocument(body, state);
            var contents = new List<McObjectId>();
            foreach (var member in ModelInventoryBudget.History(body, cancel).Distinct())
            {
                cancel(); var item = member.GetObjectOfType<HistoryItem>(); if (item is null) continue;
                Need(item.ID == member, "OBJECT_IDENTITY_MISMATCH", "A model history lookup returned another native identity.", new { handle, native_id = member.ToString() });
                // History members that are neither the body nor hosted by it are skipped and not
                // treated as owned contents.
                if (member != body.ID && item.HostSolidID != body.ID) continue;
                Need(item.DbEntity.Document?.ID == doc.ID,
                     "DEPENDENCY_OWNERSHIP_MISMATCH", "An owned model history item has another native document.",
                     new { handle, native_id = member.ToString() });
                contents.Add(member);
            }
            roots.Add(new(handle, id, body, contents.ToArray()));
        }
        // A batch made only of ordinary entities fails here, because this writer handles native
        // roots only.
        Need(roots.Count > 0, "OBJECT_IDENTITY_MISMATCH", "No selected native model root remains.");
        // The scope set also grows with auto-erased sketch inputs further down. The native scope
        // keeps only root bodies and their contents for the plan.
        var scope = roots.SelectMany(static r => r.Contents.Append(r.Body.ID)).Concat(explicitlySelected).ToHashSet();
        var nativeScope = roots.SelectMany(static r => r.Contents.Append(r.Body.ID)).ToHashSet();
        var autoErased = new HashSet<McObjectId>();
        // Retained items are the history items of each distinct owner document plus the drawing,
        // minus everything being erased.
        var retained = roots.Select(r => ModelProfileDiscovery.OwnerDocument(r.Body, state)).Append(drawing)
            .GroupBy(static d => d.ID).Select(static g => g.First()).ToArray()
            .SelectMany(d => ModelProfileDiscovery.Ids<HistoryItem>(d, cancel)).Distinct().ToArray()
            .Where(id => !nativeScope.Contains(id) && !explicitlySelected.Contains(id)).ToArray();
        // These retained, unerased sketches are the peers used to detect inputs shared with a
        // selected sketch.
        var liveSketches = retained.Select(static id => id.GetObjectOfType<PlanarSketch>()!)
            .Where(static s => s is not null && s.Status.ToString() != "Erased").ToArray();
        foreach (var root in roots) foreach (var selected in root.Contents.Append(root.Body.ID).Distinct())
        {
            cancel(); var item = selected.GetObjectOfType<HistoryItem>();
            Need(item is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "A selected native item disappeared before erasure.");
            // Every dependent of a selected item must be in scope or already erased. For example,
            // a feature on an unselected model that depends on this root fails the batch unless
            // its own root is also selected.
            var deps = item.GetDependent();
            Need(deps is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "Native dependent inventory is unavailable.");
            foreach (var d in deps) { cancel(); if (!scope.Contains(d))
                { var o = d.GetObjectOfType<HistoryItem>(); Need(o is not null && o.ID == d && o.Status.ToString() == "Erased", "MODEL_HAS_EXTERNAL_DEPENDENTS", "A retained native object depends on the selected model; include the intended dependent model or retain this source.", new { handle = root.Handle, dependent_id = d.ToString() }); } }
            // A sketch that auto-erases the objects it includes would remove them along with
            // itself, so each such object is vetted first.
            if (item is PlanarSketch sketch && sketch.AutoeraseOfInclObjects)
            {
                var sources = sketch.GetContainingObjects(true, false, true);
                Need(sources is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "The selected sketch's auto-erased input inventory is unavailable.");
                foreach (var member in sources) { cancel(); if (scope.Contains(member)) continue;
                    var old = member.GetObject();
                    // A persistent input must be parented by this sketch and live in the sketch's
                    // own document.
                    var persistent = old is McEntity mc && mc.ID == member && mc.DbEntity.ParentId == sketch.ID &&
                        mc.DbEntity.Document?.ID == sketch.DbEntity.Document.ID;
                    var transient = old is null && sketch.ContainsObject(member);
                    // An input without a database object counts only if the sketch can still
                    // produce geometry for it. That geometry is disposed straight after the check.
                    if (transient) { using var geometry = sketch.GetItemGeometry(member, false); transient = geometry != null; }
                    var shared = liveSketches.Any(peer => peer.ContainsObject(member));
                    Need((persistent || transient) && !shared, "MODEL_ERASE_SHARED_INPUT",
                        "Native sketch erasure would also remove an unselected external or shared source. Select that source only if its removal is intended.",
                        new { handle = root.Handle, sketch_id = sketch.ID.ToString(), source_id = member.ToString() });
                    // Accepted inputs join the scope, so the retained-object checks below also see
                    // them as removed.
                    scope.Add(member); autoErased.Add(member); }
            }
        }
        // Retained objects that consume or come from the selected model are blocking external collateral.
        foreach (var id in retained) { cancel(); var o = id.GetObjectOfType<HistoryItem>();
            if (o is null || o.Status.ToString() == "Erased") continue;
            var inputs = o.GetDependsOn(false, false); var critical = o.GetCriticalDependsOn();
            Need(inputs is not null && critical is not null, "DEPENDENCY_INVENTORY_UNAVAILABLE", "A retained native object's input inventory is unavailable.");
            // An input is blocked when it, its parent or its host feature is in scope. A null id
            // is never blocked.
            bool Blocked(McObjectId input) { if (input.IsNull) return false; if (scope.Contains(input)) return true;
                var parent = input.GetParentId(false); var host = input.GetHostFeatureOrParentId(false);
                return (!parent.IsNull && scope.Contains(parent)) || (!host.IsNull && scope.Contains(host)); }
            foreach (var dep in inputs.Concat(critical)) { cancel(); Need(!Blocked(dep), "MODEL_HAS_EXTERNAL_DEPENDENTS", "A retained native object consumes the selected model or one of its inputs.", new { dependent_id = id.ToString(), source_id = dep.ToString() }); }
            if (o is ProjectionSketchEnt projection) Need(!Blocked(projection.SrcObjectID), "MODEL_HAS_EXTERNAL_DEPENDENTS", "A retained native projection refers to the selected model.", new { dependent_id = id.ToString() });
            if (o is PlanarSketch planar) Need(!Blocked(planar.PlanarEntityID), "MODEL_HAS_EXTERNAL_DEPENDENTS", "A retained native sketch uses a selected support.", new { dependent_id = id.ToString() });
            if (o is SketchProfile profile) Need(!Blocked(profile.ParentSketchID) && !Blocked(profile.Dependent3dFeatureID), "MODEL_HAS_EXTERNAL_DEPENDENTS", "A retained native profile is linked to the selected model.", new { dependent_id = id.ToString() }); }
        var nativeHandles = roots.Select(static r => r.Handle).ToHashSet(StringComparer.Ordinal);
        // Each ordinary handle becomes its own EraseSpec, which Execute later filters one by one.
        var ordinary = args with { Operations = targets.Where(h => !nativeHandles.Contains(h)).Select(h => (EditSpec)new EraseSpec([h])).ToArray() };
        // Previewing here makes ordinary-target failures surface before any native erase starts.
        if (ordinary.Operations.Length > 0) { var resolved = CadModifier.Resolve(ordinary, db, tx, cancel); CadModifier.Preview(ordinary, resolved, tx, cancel); }
        return new(roots.ToArray(), targets, rawTargets, nativeScope.ToArray(), ordinary) { AutoErasedInputs = autoErased.ToArray() };
    }
    /// <summary>
    /// The plan is discarded. With no callback supplied, cancellation is a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
        => _ = Capture(args, state, tx, cancel ?? (() => { }));
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static EraseAssessment ReadAssessment(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var plan = Capture(args, state, tx, cancel);
        var roots = plan.Roots.ToDictionary(static root => root.Handle, StringComparer.Ordinal);
        // Each target is classified as native_owner, with its body id and owned contents, or as
        // ordinary with empty contents.
        var targets = plan.Targets.Select(handle =>
        {
            cancel();
            var entity = (Entity)tx.GetObject(plan.RawTargets[handle], OpenMode.ForRead);
            roots.TryGetValue(handle, out var root); var actual = new EntityRef(args.BridgeId, args.DocumentId, handle);
            return new EraseAssessmentTarget(actual, EntityAdapter.Summary(entity, entity.OwnerId, args.BridgeId, args.DocumentId).type, root is null ? "ordinary" : "native_owner", root?.Body.ID.ToString(), root?.Contents.Select(id => { cancel(); return id.ToString(); }).ToArray() ?? []);
        }).ToArray();
        // The transient list merges the native scope with the auto-erased sketch inputs, without
        // duplicates.
        var transient = plan.Scope.Concat(plan.AutoErasedInputs).Distinct().Select(id => { cancel(); return id.ToString(); }).ToArray();
        // The original handles are passed as requested, duplicates included, alongside the
        // deduplicated targets.
        return EraseAssessment.Eligible(args.Operations.SelectMany(static op => op.Handles).ToArray(), targets, transient);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        // Fail reads these locals. Once started is true, any failure reports an unknown outcome
        // instead of not_started.
        Multicad.DatabaseServices.McUndoPoint? tracker = null; Plan? plan = null; var started = false; var stage = "preparation";
        try
        {
            // Planning uses its own transaction, which is disposed without commit, so it only
            // reads.
            using (var tx = state.Document.Database.TransactionManager.StartTransaction()) plan = Capture(args, state, tx, job.CheckCancellation);
            // The undo point is opened before the first native erase and closed by CloseTracker on
            // success or failure.
            tracker = new Multicad.DatabaseServices.McUndoPoint(false); tracker.Start();
            foreach (var root in plan.Roots) if (!root.Representation.IsErased)
            {
                // Roots already removed, for example by erasing an earlier root, are skipped
                // rather than erased again.
                if (root.Representation.IsEffectivelyErased) continue;
                job.CheckCancellation(); stage = "native_owner_erase"; started = true;
                log.Write(job.Operation, job.OriginalRequestId, "native_model_erase", 0, root.Handle, job.OperationId);
                // A refused erase throws after started is set, so it is reported as an unknown
                // outcome.
                Need(root.Body.DbEntity.Erase(), "NATIVE_MODEL_ERASE_FAILED", "The owning native model refused erasure.", new { handle = root.Handle });
            }
            Multicad.DatabaseServices.McObjectManager.UpdateAll(); job.CheckCancellation();
            stage = "explicit_ordinary_targets";
            using (var tx = state.Document.Database.TransactionManager.StartTransaction())
            {
                // Ordinary targets are filtered again because the native erase may already have
                // removed some of them.
                var remaining = plan.Ordinary.Operations.Where(op => { var id = plan.RawTargets[op.Handles[0]]; return !id.IsErased && !id.IsEffectivelyErased; }).ToArray();
                if (remaining.Length > 0)
                {
                    var ordinary = plan.Ordinary with { Operations = remaining };
                    var resolved = CadModifier.Resolve(ordinary, state.Document.Database, tx, job.CheckCancellation);
                    CadModifier.Preview(ordinary, resolved, tx, job.CheckCancellation);
                    CadModifier.Apply(ordinary, resolved, tx, [], job);
                }
                // The transaction is committed even when no ordinary target remains.
                tx.Commit();
            }
            // The tracker is closed before verification runs, so a verification failure does not
            // stop it again.
            job.BeginCommit(); CloseTracker(); stage = "post_command_verification";
            // Verification runs deferred. Fail is supplied as its failure handler.
            return NativePostCommandVerification.Defer(job, () =>
            {
                foreach (var handle in plan.Targets)
                { job.CheckCancellation(); var id = plan.RawTargets[handle]; Need(id.IsErased || id.IsEffectivelyErased, "NATIVE_MODEL_ERASE_FAILED", "A requested erase target remains resident.", new { handle }); }
                var native = 0; var unavailable = 0;
                // Scope items still not marked Erased are counted as retained, and failed lookups
                // as unavailable. Cancellation is rethrown rather than counted.
                foreach (var id in plan.Scope) { job.CheckCancellation(); try { var item = id.GetObjectOfType<HistoryItem>(); if (item is not null && item.Status.ToString() != "Erased") native++; } catch (OperationCanceledException) { throw; } catch { unavailable++; } }
                // All targets are reported as erased, and rollback is marked not_guaranteed.
                var modified = new ModifiedEntities(args.OperationId, "committed", false, [], plan.Targets.Select(h => new EntityRef(args.BridgeId, args.DocumentId, h)).ToArray(), [], [], "not_guaranteed");
                var diagnostics = new List<string> {
                    "ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.",
                    "NATIVE_MODEL_ERASED: Complete selected model roots were erased through their native owners; source entities were independently removed only when explicitly selected." };
                if (native > 0) diagnostics.Add("NATIVE_MODEL_AUXILIARIES_RETAINED: Native erase retained history storage objects: " + native + ".");
                if (unavailable > 0) diagnostics.Add("NATIVE_MODEL_AUXILIARIES_UNAVAILABLE: Post-erasure history storage could not be observed for " + unavailable + " native IDs.");
                var result = Result.Ok(job.OriginalRequestId, modified, context, diagnostics.ToArray());
                // The serialized success result must fit within the fixed byte cap, or it is
                // turned into an error.
                Need(JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length <= 245760, "RESPONSE_LIMIT_EXCEEDED", "The complete erasure result exceeds the response byte budget.");
                // Recording the commit lets a later Fail return this result instead of an error.
                job.RecordCommit(result); return result;
            },
            Fail);
        }
        catch (Exception ex) { return Fail(ex); }
        // The field is cleared first, so repeated calls do nothing. Dispose runs even if Stop
        // throws.
        void CloseTracker() { var t = tracker; tracker = null; if (t is null) return; try { t.Stop(); } finally { t.Dispose(); } }
        Result Fail(Exception error)
        {
            // Once a result has been recorded, any later failure returns that committed result.
            var committed = job.CommittedResult; if (committed is not null) return committed;
            // A failure while closing the tracker is kept and also forces an unknown outcome.
            Exception? cleanup = null; try { CloseTracker(); } catch (Exception x) { cleanup = x; }
            // For example, a planning-time DomainException with started false returns its own code
            // and not_started. Any failure after the first native erase returns
            // WRITE_OUTCOME_UNKNOWN with unknown, and the original code is kept as cause.
            var code = error is DomainException d ? d.Error.code : "NATIVE_MODEL_ERASE_FAILED";
            return job.Error(started || cleanup is not null ? "WRITE_OUTCOME_UNKNOWN" : code, started ? "Whole native model erasure needs current-state inspection; no rollback is claimed." : error.Message, started || cleanup is not null ? "unknown" : "not_started", context,
                new { cause = code, stage, message = error.Message, cleanup = cleanup?.Message, targets = plan?.Targets, verification_details = error is DomainException e ? e.Error.details : null }) with
            { warnings = ["ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id."] };
        }
    }
}
