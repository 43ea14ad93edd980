/*
 * Answers one read request against the active drawing and returns a success or failure result,
 * never throwing to the caller. Execute checks the thread, the host and the target document, then
 * opens a transaction that is only disposed and never committed. Inside it, the request is sent to
 * DocumentInfo, ReadPage, Inspect or one of the specialised readers. Afterwards it checks the
 * document's revision and selection revision again, along with the active document, and
 * re-measures the serialized size after each step that changes the result. ReadPage keeps paging
 * state in a HandlePages store that lives as long as the reader, so cursors carry over between
 * requests.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using HostMgd.EditorInput;
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed class CadReader
{
    private readonly string _instance;
    private readonly DocumentRegistry _documents;
    private readonly JsonLog _log;
    private readonly StructureReader _structure;
    /// <summary>
    /// Captured on whatever thread constructs the reader; Execute refuses any call made from a
    /// different thread with UI_THREAD_MISMATCH.
    /// </summary>
    private readonly int _uiThread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// A single page store shared by query_objects and get_selection across calls. A cursor from
    /// one request is resumed in a later one through Next, which receives the document id,
    /// revision, selection scope and filter key again.
    /// </summary>
    private readonly HandlePages<EntitySummary> _snapshots = new(null);
    public CadReader(string instance, DocumentRegistry documents, JsonLog log)
    { _instance = instance; _documents = documents; _log = log; _structure = new StructureReader(instance); }

    /// <summary>
    /// Every failure path becomes Result.Fail with the request id and, once created, the read
    /// context. The final log entry records the outcome code, the elapsed milliseconds and how the
    /// transaction ended.
    /// </summary>
    public Result Execute(Request request, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        ReadContext? context = null;
        // Moves from not_started to opened_for_read to a disposed state; the final log entry
        // reports its value.
        var transactionEvidence = "not_started";
        Result result;
        PointCloudReadScope? pointCloudReadScope = null;
        try
        {
            if (Environment.CurrentManagedThreadId != _uiThread)
                throw new DomainException("UI_THREAD_MISMATCH", "Native reads must execute on the bridge initialization thread.");
            cancellationToken.ThrowIfCancellationRequested();
            // Parsing happens before the get_documents shortcut, so malformed arguments fail even
            // for that operation.
            var arguments = Validation.Parse(request.operation, request.arguments);
            if (request.operation == "get_documents")
                return new CadDocuments(_instance, _documents).List(request, cancellationToken);
            if (!HostReadGate.IsWindowAvailable())
                throw new DomainException("HOST_BUSY", "The nanoCAD main window is unavailable or disabled by a modal dialog.", true);
            _log.Write(request.operation, request.requestId, "active_document_before");
            var document = Application.DocumentManager.MdiActiveDocument ?? throw new DomainException("NO_DOCUMENT", "No active drawing is open.");
            if (HostReadGate.IsBusy(document)) throw new DomainException("HOST_BUSY", "The document is busy; finish the current command.", true);
            var state = _documents.Get(document);
            // The error code tells the client whether the id names another open drawing
            // (DOCUMENT_NOT_ACTIVE) or one that is gone (DOCUMENT_CLOSED).
            if (arguments.DocumentId is not null && arguments.DocumentId != state.Id)
                throw new DomainException(_documents.IsOpen(arguments.DocumentId) ? "DOCUMENT_NOT_ACTIVE" : "DOCUMENT_CLOSED",
                    "The requested document is not the active open document. Obtain get_document again.");
            // Only analyze_point_cloud gets a read scope. The outer copy in pointCloudReadScope
            // lets the catch handlers attach its event snapshot to the error details.
            using var readScope = request.operation == "analyze_point_cloud"
                ? new PointCloudReadScope(state)
                : null;
            pointCloudReadScope = readScope;
            // These three cases run under an open-close transaction instead of a regular one;
            // every other operation uses StartTransaction.
            var observationOnly = request.operation is "get_model_variables"
                || (request.operation == "inspect_model_history" && arguments.ModelFeatureDeletionIds is { Length: > 0 })
                || (request.operation == "inspect_objects" && arguments.EraseAssessment);
            var database = document.Database;
            _log.Write(request.operation, request.requestId, "read_transaction_before");
            Transaction transaction = observationOnly
                ? database.TransactionManager.StartOpenCloseTransaction()
                : database.TransactionManager.StartTransaction();
            try
            {
                transactionEvidence = "opened_for_read";
                // The selection revision is read before the operation runs, so a change to the
                // selection during the read can be detected at the get_selection check below.
                var selectionRevision = state.SelectionRevision;
                context = new ReadContext(_instance, state.Id, state.Revision, DateTime.UtcNow.ToString("O"));
                // A client-supplied expected_revision is compared before any object is opened, so
                // a stale request fails without reading anything.
                if (arguments.ExpectedRevision is not null && arguments.ExpectedRevision != context.revision)
                    throw new DomainException("STALE_DOCUMENT", "The document changed since expected_revision.", true);
                // The Model space record id is looked up once here and passed to most readers to
                // decide whether an entity is top-level.
                var modelId = ((BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
                _log.Write(request.operation, request.requestId, "read_operation_before");
                object data = request.operation switch
                {
                    "get_document" => DocumentInfo(arguments, state, modelId),
                    "query_objects" or "get_selection" => ReadPage(request.operation, arguments, state, transaction, modelId, cancellationToken),
                    "inspect_objects" => Inspect(arguments, state, transaction, modelId, cancellationToken),
                    "analyze_geometry" => GeometryAnalyzer.Read(GeometryAnalysisValidation.Parse(request.arguments), state, transaction, modelId, _instance, cancellationToken),
                    "inspect_model_history" => ModelHistoryReader.Read(arguments, state, transaction, modelId, _instance, cancellationToken, null, true),
                    "get_model_variables" => ModelVariablesReader.Read(arguments, state, transaction, modelId, _instance, cancellationToken, null),
                    "inspect_sketch_constraints" => SketchConstraintsReader.Read(arguments, state, transaction, modelId, _instance, cancellationToken),
                    "inspect_constraints" => DocumentConstraintsReader.Read(arguments, state, transaction, modelId, _instance, cancellationToken),
                    "get_drawing_views" => DrawingViewsReader.Read(arguments, state, transaction, _instance, cancellationToken),
                    "inspect_solid_topology" => SolidTopologyReader.Read(arguments, state, transaction, modelId, _instance, cancellationToken),
                    "inspect_point_cloud" => PointCloudReader.Read(PointCloudInspectValidation.Parse(request.arguments), state, transaction, modelId, _instance, cancellationToken),
                    "analyze_point_cloud" => PointCloudAnalysisReader.Read(PointCloudAnalysisValidation.Parse(request.arguments), state, transaction, modelId, _instance, cancellationToken),
                    "get_structure" => _structure.Read(arguments, state, transaction, cancellationToken),
                    "inspect_block" => _structure.Inspect(arguments, state, transaction, modelId, cancellationToken),
                    _ => throw new DomainException("INVALID_ARGUMENT", "Unsupported read operation.")
                };
                cancellationToken.ThrowIfCancellationRequested();
                // This second revision check catches drawing edits made while the operation ran,
                // even though the read itself succeeded.
                if (state.Revision != context.revision)
                    throw new DomainException("STALE_DOCUMENT", "Document invalidated during the read.", true);
                if (request.operation == "get_selection" && state.SelectionRevision != selectionRevision)
                    throw new DomainException("STALE_SELECTION", "Selection invalidated during the read.", true);
                var warnings = Array.Empty<string>();
                // Some readers return a HistoryOutcome wrapper; it is unwrapped so the client
                // receives its data with its warnings moved to the result's warning list.
                if (data is ModelSketchConstraintObservation.HistoryOutcome historyOutcome)
                {
                    data = historyOutcome.Data;
                    warnings = historyOutcome.Warnings;
                }
                result = Result.Ok(request.requestId, data, context, warnings);
                // The full result is serialized with the wire options to measure it exactly.
                // Because the throw is still inside the try, the finally below disposes the
                // transaction first.
                var measuredLength = JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length;
                if (measuredLength > 245760)
                    throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Read exceeds the response budget; request fewer handles or a smaller page.");
            }
            finally
            {
                // Disposal without Commit is the only way the transaction ends, on both the
                // success and error paths.
                using (PointCloudReadScope.Stage("read_transaction_dispose"))
                    transaction.Dispose();
            }
            transactionEvidence = observationOnly
                ? "disposed_open_close_no_commit"
                : "disposed_no_commit";
            // These checks run after disposal because document state can change while the
            // transaction is released. A success result built above is discarded if the drawing
            // closed, lost focus or changed revision.
            if (!_documents.IsOpen(state.Id))
                throw new DomainException("DOCUMENT_CLOSED", "The document closed during the read.");
            if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, document))
                throw new DomainException("DOCUMENT_NOT_ACTIVE", "The active document changed during the read.");
            if (state.Revision != context.revision)
                throw new DomainException("STALE_DOCUMENT", "The document changed while the read transaction was disposed.", true);
            if (pointCloudReadScope is not null)
            {
                // Point-source verification runs outside the transaction, so the same three
                // document checks are repeated after it.
                pointCloudReadScope.VerifyAfterTransaction(_instance, cancellationToken);
                if (!_documents.IsOpen(state.Id))
                    throw new DomainException("DOCUMENT_CLOSED", "The document closed during point-source verification.");
                if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, document))
                    throw new DomainException("DOCUMENT_NOT_ACTIVE", "The active document changed during point-source verification.");
                if (state.Revision != context.revision)
                    throw new DomainException("STALE_DOCUMENT", "Document changed during point-source verification.", true);
                // The result is rebuilt with status data attached by the scope and measured again,
                // because the added diagnostics can push a response that fit before over 245760
                // bytes.
                result = Result.Ok(request.requestId, pointCloudReadScope.AttachStatus(result.data), context, result.warnings);
                if (JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length > 245760)
                    throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Point read diagnostics exceed the response budget; request a smaller page.");
                cancellationToken.ThrowIfCancellationRequested();
                // Accept is reached only after every check and the size limit pass, so any earlier
                // throw leaves the scope unaccepted.
                pointCloudReadScope.Accept();
            }
            // Native faces and edges are attached after the transaction is gone, using only the
            // first handle. The handle is resolved again so a body erased or replaced since the
            // read yields OBJECT_NOT_FOUND.
            if (request.operation == "inspect_solid_topology"
                && (arguments.IncludeNativeModelFaces || arguments.IncludeNativeModelEdges))
            {
                var rawHandle = (long)ulong.Parse(arguments.Handles![0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (!document.Database.TryGetObjectId(new Handle(rawHandle), out var bodyId) || bodyId.IsNull || !bodyId.IsValid || bodyId.IsErased)
                    throw new DomainException("OBJECT_NOT_FOUND", "Model body changed before native face inspection.");
                using var nativeTrace = new NativeTopologyReadTrace(state);
                var data = SolidTopologyReader.AttachNativeFaces(result.data, bodyId, state, _instance, cancellationToken, arguments.IncludeNativeModelFaces, arguments.IncludeNativeModelEdges);
                cancellationToken.ThrowIfCancellationRequested();
                if (state.Revision != context.revision)
                    throw new DomainException("STALE_DOCUMENT", "Document changed during native face inspection.", true, nativeTrace.Snapshot());
                // Rebuilding the result with an empty array drops any warnings the earlier
                // topology read produced.
                result = Result.Ok(request.requestId, data, context, Array.Empty<string>());
                if (JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length > 245760)
                    throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Native topology exceeds the response budget.");
            }
        }
        catch (DomainException error)
        {
            // With a point-cloud scope, the original details are nested under cause next to the
            // scope's event snapshot; otherwise the error passes through unchanged.
            var cloudDetails = pointCloudReadScope is null
                ? error.Error
                : error.Error with { details = new { cause = error.Error.details, point_cloud_read_events = pointCloudReadScope.Snapshot() } };
            result = Result.Fail(request.requestId, cloudDetails, context);
        }
        catch (OperationCanceledException)
        {
            result = Result.Fail(request.requestId, new DomainError("CANCELLED", "Read cancelled; late results discarded.", false, pointCloudReadScope?.Snapshot()), context);
        }
        catch (Teigha.Runtime.Exception error)
        {
            var status = error.ErrorStatus.ToString();
            // A native status whose name contains "Lock" (for example one reporting a locked
            // document) maps to DOCUMENT_LOCKED, and any other status maps to TRANSACTION_FAILED.
            // Both are flagged true, like the busy and stale errors, and the status name goes into
            // the details.
            result = Result.Fail(request.requestId, new DomainError(status.Contains("Lock", StringComparison.OrdinalIgnoreCase) ? "DOCUMENT_LOCKED" : "TRANSACTION_FAILED", "nanoCAD could not complete the read transaction.", true, pointCloudReadScope is null ? (object)new { api_status = status } : new { api_status = status, point_cloud_read_events = pointCloudReadScope.Snapshot() }), context);
        }
        catch (Exception error)
        {
            // Only the exception's type name is reported, not its message. The flag is false,
            // unlike the native-transaction case.
            result = Result.Fail(request.requestId, new DomainError("API_EXCEPTION", "Unexpected native read/serialization failure.", false, pointCloudReadScope is null ? (object)new { error_type = error.GetType().Name } : new { error_type = error.GetType().Name, point_cloud_read_events = pointCloudReadScope.Snapshot() }), context);
        }
        // Still being opened_for_read here means an exception left the try after the finally had
        // disposed the transaction but before the evidence was updated.
        if (transactionEvidence == "opened_for_read")
            transactionEvidence = "disposed_after_error";
        _log.Write(
            request.operation,
            request.requestId,
            result.success ? "ok" : result.error.code,
            stopwatch.ElapsedMilliseconds,
            transactionEvidence);
        return result;
    }
    private object DocumentInfo(Arguments args, DocumentState state, ObjectId modelId)
    {
        // The path is null for an unnamed drawing, while name is always the file-name part of
        // Document.Name.
        var document = state.Document; var database = document.Database;
        // active_space is "model" only when the current space id equals the Model space record;
        // any other space is reported as "paper".
        var response = new Dictionary<string, object?>{ ["document_id"] = state.Id, ["name"] = Path.GetFileName(document.Name), ["path"] = document.IsNamedDrawing ? document.Name : null, ["is_named"] = document.IsNamedDrawing, ["is_read_only"] = document.IsReadOnly, ["units"] = new { name = database.Insunits.ToString(), value = (int)database.Insunits }, ["active_space"] = database.CurrentSpaceId == modelId ? "model" : "paper", ["revision"] = state.Revision, ["fingerprint_guid"] = database.FingerprintGuid };
        // View data is read only on request; the reader's unavailable reason is copied alongside
        // it.
        if (args.IncludeView) { var view = CameraViewReader.Read(_instance, state); response["view"] = view.view; response["view_unavailable_reason"] = view.view_unavailable_reason; }
        return response;
    }
    private object ReadPage(string operation, Arguments args, DocumentState state, Transaction transaction, ObjectId modelId, CancellationToken cancellationToken)
    {
        var selection = operation == "get_selection";
        // A selection has no owner record, so ObjectId.Null is used. A query reads the paper
        // layout resolved by CadWriteSpace when read_space is "paper", and Model space otherwise.
        ObjectId queryOwner = selection ? ObjectId.Null : args.ReadSpace == "paper"
            ? CadWriteSpace.Resolve(state.Document.Database, transaction, "paper")
            : modelId;
        if (selection) HostReadGate.RequireImpliedSelection();
        // Selection pages are tied to the selection revision; query pages pass null.
        var scope = selection ? state.SelectionRevision : null;
        var watch = Stopwatch.StartNew();
        // Counts entities rejected because their bounds could not be evaluated. respond reads it
        // after paging finishes and reports it through CadTargetedRead.Semantics.
        var unavailableBounds = 0;
        // Turns one stored handle into a summary, or null when a filter rejects it. Filters apply
        // in order: types, layers (case-insensitive), block, text, then bounds, so later and
        // costlier checks are skipped for earlier rejections.
        Func<ulong, EntitySummary?> factory = handle =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A handle that was enumerated earlier but no longer resolves is treated as a document
            // change, so it fails with STALE_DOCUMENT instead of being skipped.
            if (!state.Document.Database.TryGetObjectId(new Handle((long)handle), out var id) || !id.IsValid || id.IsErased || id.IsEffectivelyErased)
                throw new DomainException("STALE_DOCUMENT", "An indexed object is no longer available.", true);
            if ((transaction.GetObject(id, OpenMode.ForRead) as Entity) is not { } entity)
                throw new DomainException("OBJECT_READ_FAILED", "Indexed identity is not an entity.");
            // Top-level means owned by Model space or by any block record marked as a layout, so
            // paper-space entities count too.
            var topLevel = entity.OwnerId == modelId || (transaction.GetObject(entity.OwnerId, OpenMode.ForRead) as BlockTableRecord)?.IsLayout == true;
            var summary = EntityAdapter.Summary(entity, modelId, _instance, state.Id, topLevel);
            if (args.Types is not null && !args.Types.Contains(summary.type)) return null;
            if (args.Layers is not null && !args.Layers.Contains(summary.layer.name, StringComparer.OrdinalIgnoreCase)) return null;
            if (!CadTargetedRead.MatchBlock(entity, args.QueryBlock, transaction, cancellationToken.ThrowIfCancellationRequested)) return null;
            if (!CadTargetedRead.MatchText(entity, args.QueryText, cancellationToken.ThrowIfCancellationRequested)) return null;
            if (!CadTargetedRead.MatchBounds(entity, args.QueryBounds, cancellationToken.ThrowIfCancellationRequested, out var boundsUnavailable))
            {
                if (boundsUnavailable) unavailableBounds++;
                return null;
            }
            return summary;
        };
        // Without a block, text or bounds query, the plain Page shape is returned. With any of
        // them, an anonymous object adds match_semantics, built after the page so it reflects the
        // final unavailableBounds count.
        Func<HandlePages<EntitySummary>.Page, object> respond = page => args.QueryBounds is null && args.QueryText is null && args.QueryBlock is null
            ? (object)new Page(page.items, page.total_count, page.returned_count, page.complete, page.next_cursor, page.selection_revision)
            : new { items = page.items, total_count = page.total_count, returned_count = page.returned_count,
                complete = page.complete, next_cursor = page.next_cursor,
                selection_revision = page.selection_revision, match_semantics = CadTargetedRead.Semantics(args, unavailableBounds) };
        // With a cursor, no enumeration happens; HandlePages continues from its stored handles.
        // The stop predicate turns true once the watch reaches 200 ms.
        if (args.Cursor is not null)
        {
            return respond(_snapshots.Next(
                args.Cursor,
                state.Id,
                state.Revision,
                scope,
                args.FilterKey(operation),
                args.PageSize,
                handle => factory(handle)!,
                () => watch.ElapsedMilliseconds >= 200));
        }
        // The first page hands over the lazy enumeration. Because Enumerate restarts the watch
        // when it runs to its end, the 200 ms limit counts from the end of enumeration, not from
        // the start of the call.
        return respond(_snapshots.First(
            state.Id,
            state.Revision,
            scope,
            args.FilterKey(operation),
            Enumerate(),
            args.PageSize,
            handle => factory(handle)!,
            () => watch.ElapsedMilliseconds >= 200));

        IEnumerable<ulong> Enumerate()
        {
            IEnumerable<ObjectId> ids;
            if (selection)
            {
                var selected = state.Document.Editor.SelectImplied();
                // An Error status from SelectImplied is treated as an empty selection and yields
                // no handles. Any other non-OK status, or OK with no value, fails the read.
                if (selected.Status == PromptStatus.Error) yield break;
                if (selected.Status != PromptStatus.OK || selected.Value is null)
                    throw new DomainException("OBJECT_READ_FAILED", "Implied selection could not be read.");
                ids = selected.Value.GetObjectIds();
            }
            else ids = ((BlockTableRecord)transaction.GetObject(queryOwner, OpenMode.ForRead)).Cast<ObjectId>();
            foreach (var id in ids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Null or invalid ids are treated as a read failure, while erased ones are quietly
                // skipped on the next line.
                if (id.IsNull || !id.IsValid) throw new DomainException("OBJECT_READ_FAILED", "Invalid enumerated identity.");
                // Handles are yielded as unsigned values, and the factory casts them back to long
                // to build a Handle.
                if (!id.IsErased && !id.IsEffectivelyErased) yield return (ulong)id.Handle.Value;
            }
            watch.Restart();
        }
    }
    private object Inspect(Arguments args, DocumentState state, Transaction transaction, ObjectId modelId, CancellationToken cancellationToken)
    {
        // The byte count starts at 4096, not zero. For example, with items of 60000 bytes each,
        // four give 244096 and pass, while a fifth gives 304096 and fails.
        var items = new List<object>(); var failures = 0; var responseBytes = 4096;
        foreach (var raw in args.Handles!)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // DomainException and non-lock native exceptions become failed items without stopping
            // the batch. A lock status, or any other exception, escapes to Execute and fails the
            // whole request.
            try
            {
                var rawHandle = ulong.Parse(raw, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (!state.Document.Database.TryGetObjectId(new Handle((long)rawHandle), out var id) || id.IsNull || !id.IsValid) throw new DomainException("OBJECT_NOT_FOUND", "Handle was not found in this document.");
                if (id.IsErased || id.IsEffectivelyErased) throw new DomainException("OBJECT_ERASED", "The entity has been erased.");
                if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity) throw new DomainException("OUT_OF_SCOPE", "The handle does not identify an entity.");
                var topLevel = entity.OwnerId == modelId || (transaction.GetObject(entity.OwnerId, OpenMode.ForRead) as BlockTableRecord)?.IsLayout == true;
                var summary = EntityAdapter.Summary(entity, modelId, _instance, state.Id, topLevel);
                // The summary is built before the scope check so a nested entity's rejection still
                // tells the client what it is.
                if (entity.OwnerId != modelId && !topLevel) throw new DomainException("OUT_OF_SCOPE", "Only top-level Model or paper-layout entities can be inspected; nested block content uses inspect_block.", false, new { summary });
                // Null DetailSections means full detail, which includes geometry; an explicit list
                // wants geometry only when it names "geometry" or "editing".
                var wantsGeometry = args.DetailSections is null || args.DetailSections.Contains("geometry", StringComparer.Ordinal) || args.DetailSections.Contains("editing", StringComparer.Ordinal);
                if (summary.type == "Unknown" && wantsGeometry) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Geometry for this type is not supported; sections:[] can still read its identity and owner.", false, new { summary });
                if (summary.type == "PointCloud" && wantsGeometry) throw new DomainException("SPECIALIZED_READER_REQUIRED", "Use inspect_point_cloud for metadata/features or analyze_point_cloud for points, sections and measurements.", false, new { summary });
                // Full detail goes through EntityAdapter.Detail with overrides and editing data; a
                // section list goes through the compact reader instead.
                items.Add(args.DetailSections is null
                    ? (object)new ItemResult(raw, true, EntityAdapter.Detail(entity, summary, cancellationToken, includeOverrides: true, includeEditing: true), null)
                    : new { handle = raw, success = true, entity = CadTargetedRead.Compact(entity, summary, args.DetailSections, cancellationToken), error = (DomainError?)null });
            }
            catch (DomainException error) { failures++; items.Add(new ItemResult(raw, false, null, error.Error)); }
            catch (Teigha.Runtime.Exception error) when (!error.ErrorStatus.ToString().Contains("Lock", StringComparison.OrdinalIgnoreCase)) { failures++; items.Add(new ItemResult(raw, false, null, new DomainError("OBJECT_READ_FAILED", "nanoCAD could not read this object.", false, new { api_status = error.ErrorStatus.ToString() }))); }
            // The last item is measured whether it succeeded or failed, so error entries count
            // against the budget as well.
            responseBytes += JsonSerializer.SerializeToUtf8Bytes(items[^1], Wire.Json).Length;
            if (responseBytes > 245760) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Batch exceeds byte budget; request fewer handles.");
        }
        // With an erase assessment, the items are returned even when every handle failed, together
        // with the assessment.
        if (args.EraseAssessment)
        {
            var assessment = CadEraseAssessment.Read(args, state, transaction, _instance, cancellationToken);
            return new { items, complete = failures == 0, failed_count = failures, erase_assessment = assessment };
        }
        // An empty handle list also lands here, since zero failures equals zero items, and raises
        // BATCH_READ_FAILED.
        if (failures == items.Count) throw new DomainException("BATCH_READ_FAILED", "All requested objects failed to read.", false, new { items });
        return new { items, complete = failures == 0, failed_count = failures };
    }
}
