using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>
/// A drawing open in the stand-in host with the plug-in started on this thread; requests go
/// through the start's own dispatch, the code the pipe server calls.
/// </summary>
public sealed class Bridge : IDisposable
{
    public Drawing Drawing { get; } = new();
    public BridgeApplication App { get; } = new();

    // The host loads the three stand-in assemblies before the plug-in, as nanoCAD does.
    static Bridge() { foreach (var name in new[] { "hostmgd", "mapimgd", "MapiBaseTypes" }) System.Reflection.Assembly.Load(name); }

    public Bridge()
    {
        Environment.SetEnvironmentVariable("NANOCAD_BRIDGE_PIPE", $"nanocad-test-{Guid.NewGuid():N}");
        App.Initialize();
    }

    public JsonElement Send(string operation, object? arguments = null)
        => Wire.Element(App.Handle(new Request { requestId = "t", operation = operation, arguments = Wire.Element(arguments ?? new { }) }, CancellationToken.None));

    public JsonElement Data(string operation, object? arguments = null)
    {
        var result = Send(operation, arguments);
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        return result.GetProperty("data");
    }

    public string Error(string operation, object? arguments = null)
    {
        var result = Send(operation, arguments);
        Assert.False(result.GetProperty("success").GetBoolean(), result.ToString());
        return result.GetProperty("error").GetProperty("code").GetString()!;
    }

    public JsonElement Document => Data("get_document");

    /// <summary>A write with its common fields filled from the current document: bridge, document, revision and a new operation id.</summary>
    public JsonElement Write(string operation, object arguments)
    {
        var node = JsonSerializer.SerializeToNode(arguments, Wire.Json)!.AsObject();
        var document = Document;
        node["bridge_id"] ??= App.BridgeId;
        node["document_id"] ??= document.GetProperty("document_id").GetString();
        node["expected_revision"] ??= document.GetProperty("revision").GetString();
        node["operation_id"] ??= Guid.NewGuid().ToString();
        node["units"] ??= "Millimeters";
        return Send(operation, node);
    }

    /// <summary>Creates entities and returns their handles.</summary>
    public string[] Create(params object[] entities)
    {
        var result = Write("create_entities", new { entities });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        return result.GetProperty("data").GetProperty("created").EnumerateArray().Select(e => e.GetProperty("handle").GetString()!).ToArray();
    }

    public void Dispose() { App.Terminate(); Drawing.Dispose(); }
}
