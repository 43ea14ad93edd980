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
    PipeServer? _server;

    public string BridgeId { get; private set; } = "";

    public void Initialize()
    {
        BridgeId = Guid.NewGuid().ToString("D");
        var log = new JsonLog();
        _documents = new DocumentRegistry();
        _reader = new CadReader(BridgeId, _documents, log);
        _server = new PipeServer(PipeServer.ConfiguredName, Handle, log);
        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"NanoCADBridge: pipe {_server.Name}, bridge id {BridgeId}\n");
    }

    /// <summary>Runs one request; the pipe server calls it on the thread that called Initialize.</summary>
    internal Result Handle(Request request, CancellationToken cancellation) => _reader!.Execute(request, cancellation);

    public void Terminate()
    {
        _server?.Dispose();
        _documents?.Dispose();
    }
}
