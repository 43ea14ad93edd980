using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using NanoCAD.Contracts;

namespace NanoCAD.Ipc;

/// <summary>
/// Listens on a named pipe: one JSON request per line in, one Result per line out. Every request
/// runs through the handler on the thread that created the server, posted there through the host's
/// Idle event; the cancellation token a request gets ends when its client goes away.
/// </summary>
public sealed class PipeServer : IDisposable
{
    readonly string _name;
    readonly Func<Request, CancellationToken, Result> _handler;
    readonly JsonLog _log;
    readonly Queue<Action> _posted = new();
    readonly CancellationTokenSource _stop = new();
    readonly Task _listener;

    /// <summary>The pipe name: the setting NANOCAD_BRIDGE_PIPE, default nanocad-bridge.</summary>
    public static string ConfiguredName => Environment.GetEnvironmentVariable("NANOCAD_BRIDGE_PIPE") is { Length: > 0 } name ? name : "nanocad-bridge";

    public PipeServer(string name, Func<Request, CancellationToken, Result> handler, JsonLog log)
    {
        _name = name; _handler = handler; _log = log;
        HostMgd.ApplicationServices.Application.Idle += RunPosted;
        _listener = Task.Run(Listen);
    }

    public string Name => _name;

    void RunPosted(object? sender, EventArgs args)
    {
        while (true)
        {
            Action? next;
            lock (_posted) if (!_posted.TryDequeue(out next)) return;
            next();
        }
    }

    /// <summary>Runs the handler on the server's thread and waits for its result.</summary>
    Task<Result> Post(Request request, CancellationToken cancellation)
    {
        var done = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_posted) _posted.Enqueue(() =>
        {
            try { done.SetResult(_handler(request, cancellation)); }
            catch (Exception error) { done.SetResult(Result.Fail(request.requestId, new DomainError("API_EXCEPTION", "Unexpected bridge failure.", false, new { error_type = error.GetType().Name }), null)); }
        });
        return done.Task;
    }

    async Task Listen()
    {
        while (!_stop.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(_stop.Token); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
            _ = Task.Run(() => Serve(pipe));
        }
    }

    /// <summary>
    /// Reads lines in the background, so the end of the client's stream is seen at once and
    /// cancels the request in progress; requests are answered one after another, in order.
    /// </summary>
    async Task Serve(NamedPipeServerStream pipe)
    {
        using var gone = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        await using (pipe)
        {
            var reader = new StreamReader(pipe, new UTF8Encoding(false));
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var lines = Channel.CreateUnbounded<string>();
            _ = Task.Run(async () =>
            {
                try { while (await reader.ReadLineAsync(gone.Token) is { } line) await lines.Writer.WriteAsync(line); }
                catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException) { }
                finally { lines.Writer.Complete(); gone.Cancel(); }
            });
            try
            {
                await foreach (var line in lines.Reader.ReadAllAsync())
                {
                    if (line.Length == 0) continue;
                    Request? request = null;
                    try { request = JsonSerializer.Deserialize<Request>(line, Wire.Json); }
                    catch (JsonException) { }
                    var result = request is null || string.IsNullOrEmpty(request.operation)
                        ? Result.Fail(request?.requestId, new DomainError("INVALID_ARGUMENT", "Each line must be a JSON request with an operation."), null)
                        : await Post(request, gone.Token);
                    await writer.WriteLineAsync(JsonSerializer.Serialize(result, Wire.Json));
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException) { _log.Write("pipe", null, "client_gone", 0, error.GetType().Name); }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        HostMgd.ApplicationServices.Application.Idle -= RunPosted;
        try { _listener.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
