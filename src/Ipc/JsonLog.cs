using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCAD.Ipc;

/// <summary>
/// Appends one JSON object per line to the file named by the setting NANOCAD_BRIDGE_LOG, default
/// bridge.log in the temp folder.
/// </summary>
public sealed class JsonLog
{
    readonly object _gate = new();
    public JsonLog() : this(Environment.GetEnvironmentVariable("NANOCAD_BRIDGE_LOG") is { Length: > 0 } path ? path : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bridge.log")) { }
    public JsonLog(string path) { Path = path; }
    public string Path { get; }

    public void Write(string operation, string? requestId, string outcome, long elapsedMs = 0, string? detail = null, string? operationId = null)
    {
        var line = JsonSerializer.Serialize(new { time = DateTime.UtcNow.ToString("O"), operation, request_id = requestId, outcome, elapsed_ms = elapsedMs, detail, operation_id = operationId }, Wire.Json);
        lock (_gate) File.AppendAllText(Path, line + "\n");
    }
}
