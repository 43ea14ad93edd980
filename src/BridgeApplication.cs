using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.Runtime;

[assembly: ExtensionApplication(typeof(NanoCADBridge.BridgeApplication))]

namespace NanoCADBridge;

/// <summary>
/// The plug-in's start: nanoCAD calls Initialize on its UI thread after loading the assembly.
/// Initialize creates the bridge id, the log, the document registry, the reader and the pipe
/// server; Terminate stops the server and disposes the registry.
/// </summary>
public sealed class BridgeApplication : IExtensionApplication
{
    DocumentRegistry? _documents;
    CadReader? _reader;
    CadWriter? _writer;
    PipeServer? _server;
    /// <summary>The recorded result of each write by its operation_id: the same operation_id again is answered from here.</summary>
    readonly Dictionary<string, Result> _ledger = new();

    public string BridgeId { get; private set; } = "";

    public void Initialize()
    {
        BridgeId = Guid.NewGuid().ToString("D");
        var log = new JsonLog();
        _documents = new DocumentRegistry();
        _reader = new CadReader(BridgeId, _documents, log);
        _writer = new CadWriter(BridgeId, _documents, log);
        _server = new PipeServer(PipeServer.ConfiguredName, Handle, log);
        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"NanoCADBridge: pipe {_server.Name}, bridge id {BridgeId}\n");
    }

    /// <summary>Runs one request; the pipe server calls it on the thread that called Initialize.</summary>
    internal Result Handle(Request request, CancellationToken cancellation) => request.operation switch
    {
        "create_entities" => Write(request, () => Validation.Read<CreateArguments>(request.arguments), cancellation),
        "modify_entities" => Write(request, () => Validation.Read<ModifyArguments>(request.arguments), cancellation),
        "modify_structure" => Write(request, () => Validation.Read<StructureWriteArguments>(request.arguments), cancellation),
        "set_model_parameter" => Write(request, () => Validation.Read<ModelParameterArguments>(request.arguments), cancellation),
        _ => _reader!.Execute(request, cancellation),
    };

    /// <summary>Preflight, then Execute with a job that answers a repeated operation_id from the ledger.</summary>
    Result Write(Request request, Func<IWriteArguments> read, CancellationToken cancellation)
    {
        try
        {
            var args = read();
            if (string.IsNullOrEmpty(args.OperationId)) throw new DomainException("INVALID_ARGUMENT", "operation_id is required.");
            var job = new WriteJob(request.operation, request.requestId, args.OperationId, args, cancellation, _ledger);
            if (job.Replayed is { } recorded) return recorded;
            var state = _writer!.Preflight(args, false);
            return _writer.Execute(job, state);
        }
        catch (DomainException error) { return Result.Fail(request.requestId, error.Error, null); }
        catch (OperationCanceledException) { return Result.Fail(request.requestId, new DomainError("CANCELLED", "The client went away before the write started."), null); }
        catch (System.Exception error) { return Result.Fail(request.requestId, new DomainError("API_EXCEPTION", "Unexpected native failure before the write started.", false, new { error_type = error.GetType().Name, write_status = "not_started" }), null); }
    }

    public void Terminate()
    {
        _server?.Dispose();
        _documents?.Dispose();
    }
}
