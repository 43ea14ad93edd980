using System.Text.Json;
using System.Text.Json.Nodes;
using NanoCAD.Contracts;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>MultiCAD bodies made by create_entities and edited by modify_entities through the bridge's dispatch.</summary>
public sealed class Model : IDisposable
{
    public Bridge Bridge { get; } = new();
    public void Dispose() => Bridge.Dispose();

    public static object P(double x, double y, double z = 0) => new { x, y, z };
    public static object XY(double z = 0) => new { origin = P(0, 0, z), x_axis = P(1, 0, 0), y_axis = P(0, 1, 0) };
    public static object Rect(double x0, double y0, double x1, double y1) => new { kind = "polygon", vertices = new[] { new { x = x0, y = y0 }, new { x = x1, y = y0 }, new { x = x1, y = y1 }, new { x = x0, y = y1 } } };
    public static object Extrusion(object? profile = null, double distance = 10, object? plane = null, string direction = "forward")
        => new { type = "model_extrusion", layer = "0", distance, direction, plane = plane ?? XY(), profile = profile ?? Rect(0, 0, 20, 10) };

    /// <summary>A 20 x 10 x 10 box (or the given extrusion): its handle and the receipt's ids (body_id, sketch_id, profile_id, feature_id, distance_variable_id).</summary>
    public (string Handle, JsonElement Ids) Body(object? extrusion = null)
    {
        var result = Bridge.Write("create_entities", new { entities = new[] { extrusion ?? Extrusion() } });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        var data = result.GetProperty("data");
        return (data.GetProperty("created")[0].GetProperty("handle").GetString()!, data.GetProperty("reports")[0]);
    }

    /// <summary>inspect_model_history of one body with the given extra read arguments; the read's data.</summary>
    public JsonElement Read(string handle, object? extra = null, string operation = "inspect_model_history")
    {
        var node = JsonSerializer.SerializeToNode(extra ?? new { }, Wire.Json)!.AsObject();
        node["handles"] = new JsonArray(handle);
        return Bridge.Data(operation, node);
    }

    public JsonElement History(string handle) => Read(handle).GetProperty("items")[0];
    public string Last(string handle) => History(handle).GetProperty("last_item_id").GetString()!;
    public JsonElement[] Nodes(string handle) => History(handle).GetProperty("nodes").EnumerateArray().ToArray();
    public JsonElement Node(string handle, string id) => Nodes(handle).Single(n => n.GetProperty("mc_id").GetString() == id);
    public JsonElement Variables(string handle) => Read(handle, null, "get_model_variables").GetProperty("variables");
    /// <summary>The body's solid as inspect_objects reads it (volume, bounds min and max).</summary>
    public JsonElement Solid(string handle) => Bridge.Data("inspect_objects", new { handles = new[] { handle } }).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry");
    public double Volume(string handle) => Solid(handle).GetProperty("volume").GetDouble();
    /// <summary>Equal within the given tolerance, by default 0.5%: curved faces are faceted (64 sides a turn).</summary>
    public static void Near(double expected, double actual, double? tolerance = null) => Assert.InRange(actual, expected - (tolerance ?? 0.005 * expected), expected + (tolerance ?? 0.005 * expected));
    public JsonElement Faces(string handle) => Read(handle, new { include_native_model_faces = true }, "inspect_solid_topology").GetProperty("native_model_faces");
    public JsonElement Edges(string handle) => Read(handle, new { include_native_model_edges = true }, "inspect_solid_topology").GetProperty("native_model_edges");

    /// <summary>modify_entities with one edit on the body (handles filled in when the edit names none); the whole response.</summary>
    public JsonElement Edit(string handle, object edit)
    {
        var node = JsonSerializer.SerializeToNode(edit, Wire.Json)!.AsObject();
        node["handles"] ??= new JsonArray(handle);
        return Bridge.Write("modify_entities", new { operations = new[] { node } });
    }

    public JsonElement Ok(string handle, object edit)
    {
        var result = Edit(handle, edit);
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        return result.GetProperty("data");
    }

    public string Refused(string handle, object edit)
    {
        var result = Edit(handle, edit);
        Assert.False(result.GetProperty("success").GetBoolean(), result.ToString());
        return result.GetProperty("error").GetProperty("code").GetString()!;
    }

    public static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;
}
