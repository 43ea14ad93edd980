using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>The wire format: System.Text.Json with snake_case names.</summary>
public static class Wire
{
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.General)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        Converters = { new WireTypes(typeof(NanoCADBridge.EntitySpec), typeof(NanoCADBridge.EditSpec), typeof(NanoCADBridge.StructureEdit)) },
    };

    /// <summary>The value as a detached JSON element, serialized with the wire options.</summary>
    public static JsonElement Element(object? value) => value is JsonElement element ? element.Clone() : JsonSerializer.SerializeToElement(value, Json);
}
