/*
 * Shared pieces of the drawing edit writers: the edits of one kind in a request, their targets
 * resolved and checked before anything is written, the one transaction an edit runs in, and the
 * references and receipts it reports. A writer's plan throws DomainException for every refusal;
 * Run turns it into the job's error with status not_started, rolled_back or unknown.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadEdits
{
    internal static void Need(bool condition, string message, string code = "INVALID_ARGUMENT", object? details = null)
    { if (!condition) throw new DomainException(code, message, false, details); }

    /// <summary>The request's edits as T; a request mixing them with other edit kinds is refused.</summary>
    internal static T[] Edits<T>(IEnumerable<object> operations) where T : class
    {
        var edits = operations.ToArray();
        Need(edits.Length > 0 && edits.All(edit => edit is T), $"{WireTypes.NameOf(typeof(T))} edits cannot share a request with other edit kinds.", "INVALID_OPERATION_ORDER");
        return edits.Cast<T>().ToArray();
    }

    /// <summary>The target space of a modify request, checked before any entity is opened.</summary>
    internal static ObjectId Space(ModifyArguments args, Database db, Transaction tr)
    { WriteSpace.Check(args); return CadWriteSpace.Resolve(db, tr, args.TargetSpace); }

    /// <summary>
    /// The entity a handle names: a T of this database, top-level in space (or in any owner when
    /// space is null) and, when it is to be written, on a local unlocked layer. Opened for read.
    /// </summary>
    internal static T Entity<T>(Database db, Transaction tr, ObjectId space, string handle, Action cancel, bool writable = true) where T : Entity
    {
        cancel();
        var value = tr.GetObject(CadStructureWriter.Find(db, handle), OpenMode.ForRead);
        Need(value is T, $"Entity {handle} is a {value.GetType().Name}; this edit takes a {typeof(T).Name}.", "UNSUPPORTED_ENTITY_TYPE", new { handle });
        Need(space.IsNull || value.OwnerId == space, $"Entity {handle} must be top-level in the requested target space.", "OUT_OF_SCOPE", new { handle });
        if (!writable) return (T)value;
        var layer = (LayerTableRecord)tr.GetObject(((Entity)value).LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsDependent, $"Entity {handle} is on a locked or dependent layer.", "LAYER_UNAVAILABLE", new { handle, layer = layer.Name });
        return (T)value;
    }

    /// <summary>An ordinary local block definition by name: not a layout, external reference or anonymous block.</summary>
    internal static BlockTableRecord Block(Database db, Transaction tr, string name)
    {
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        Need(!string.IsNullOrWhiteSpace(name) && blocks.Has(name), $"Block definition \"{name}\" does not exist.", "OBJECT_NOT_FOUND", new { block = name });
        var block = (BlockTableRecord)tr.GetObject(blocks[name], OpenMode.ForRead);
        Need(!block.IsLayout && !block.IsFromExternalReference && !block.IsAnonymous && !block.IsDependent, $"\"{name}\" is not an ordinary local block definition.", "OUT_OF_SCOPE", new { block = name });
        return block;
    }

    /// <summary>A new symbol name: non-empty, without the characters names may not hold, and not taken.</summary>
    internal static void NewName(SymbolTable table, string name)
    {
        Need(!string.IsNullOrWhiteSpace(name) && name.Length <= 255 && name.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) < 0 && !name.StartsWith('*'), $"\"{name}\" is not a valid name.");
        Need(!table.Has(name), $"The name \"{name}\" is already in use.", "NAME_COLLISION", new { name });
    }

    internal static EntityRef Ref(IWriteArguments args, ObjectId id) => new(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(id.Handle.ToString()));

    /// <summary>The modify_entities receipt of a transactional edit; the edit kind's change list is set with `with`.</summary>
    internal static ModifiedEntities Modified(ModifyArguments args, IEnumerable<EntityRef> modified, EntityRef[]? erased = null, EntityRef[]? created = null)
        => new(args.OperationId, "committed", false, modified.DistinctBy(r => r.handle).ToArray(), erased ?? [], created ?? [], [], "available");

    internal static ModifiedStructure Structure(StructureWriteArguments args, StructureChange[] changes, EntityRef[]? created = null, EntityRef[]? erased = null)
        => new(args.OperationId, "committed", false, changes, "available", created, erased);

    /// <summary>
    /// Runs one edit in one transaction. body resolves and checks (reading only), calls started
    /// just before its first write, and returns the receipt; Run bounds the reply, commits with
    /// BeginCommit/RecordCommit around Commit, and disposes the transaction. A failure before
    /// started is not_started, after it rolled_back (the transaction is discarded), and once the
    /// commit began or cleanup failed unknown.
    /// </summary>
    internal static Result Run(DocumentState state, WriteJob job, ReadContext context, JsonLog? log, string kind,
        Func<Database, Transaction, Action, object> body, params string[] warnings)
    {
        Transaction? tr = null; Exception? failure = null; bool started = false, committing = false;
        try
        {
            var db = state.Document.Database;
            tr = db.TransactionManager.StartTransaction();
            var data = body(db, tr, () => { job.CheckCancellation(); started = true; });
            var result = Result.Ok(job.OriginalRequestId, data, context, warnings);
            SerializedCapacity.Check(result, 241664, job.CheckCancellation);
            job.BeginCommit(); committing = true;
            tr.Commit();
            job.RecordCommit(result);
        }
        catch (Exception error) { failure = error; }
        Exception? cleanup = null;
        try { tr?.Dispose(); } catch (Exception error) { cleanup = error; }
        log?.Write(job.Operation, job.OriginalRequestId, job.CommittedResult is null ? "failed" : "committed", 0L, kind, job.OperationId);
        if (job.CommittedResult is { } committed) return committed;
        var code = failure is DomainException domain ? domain.Error.code : failure is OperationCanceledException ? "CANCELLED" : "NATIVE_EDIT_FAILED";
        bool unknown = WriteRecovery.UnknownFailure(started, committing, cleanup is not null, false);
        return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : code,
            unknown ? "The edit's commit began or cleanup failed; inspect the document before another write and do not repeat it with a new operation_id." : failure?.Message ?? "The edit did not complete.",
            unknown ? "unknown" : started ? "rolled_back" : "not_started", context,
            new { cause = code, edit = kind, details = (failure as DomainException)?.Error.details, native_status = (failure as Teigha.Runtime.Exception)?.ErrorStatus.ToString(), cleanup_error = cleanup?.GetType().Name });
    }
}
