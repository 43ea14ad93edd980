/*
 * Carries one request as received: an optional id, the operation name and its arguments as raw
 * JSON.
 */
using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>One request line: {"request_id","operation","arguments"}.</summary>
public sealed class Request
{
    public string? requestId { get; init; }
    public string operation { get; init; } = "";
    public JsonElement arguments { get; init; }
}
