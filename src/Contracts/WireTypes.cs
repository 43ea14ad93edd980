using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NanoCAD.Contracts;

/// <summary>
/// Reads a polymorphic contract list (entity specs, edits, structure edits) by its "type": each
/// concrete subclass of the base in the bridge's assembly is read under its WireType names, or its
/// name in snake_case without a Spec or Edit suffix (LineSpec is "line", SetDrawOrder is
/// "set_draw_order"). A string property Operation or Action left empty by the JSON takes the type name, so one class can stand for several operations. A name two classes
/// share is read as the one whose required members the object carries, the one requiring more first.
/// </summary>
public sealed class WireTypes(params Type[] bases) : JsonConverterFactory
{
    public override bool CanConvert(Type type) => bases.Contains(type);

    public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(Reader<>).MakeGenericType(type))!;

    public static string NameOf(Type type)
    {
        var name = type.Name;
        foreach (var suffix in new[] { "Spec", "Edit" }) if (name.EndsWith(suffix) && name.Length > suffix.Length) name = name[..^suffix.Length];
        return JsonNamingPolicy.SnakeCaseLower.ConvertName(name);
    }

    sealed class Reader<T> : JsonConverter<T> where T : class
    {
        static readonly ILookup<string, (Type Type, string[] Required)> Types = typeof(T).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(T)) && !t.IsAbstract && !t.IsGenericTypeDefinition)
            .SelectMany(t => (t.GetCustomAttribute<WireTypeAttribute>()?.Names ?? [NameOf(t)]).Select(name => (name, t, required: Required(t))))
            .OrderByDescending(p => p.required.Length).ToLookup(p => p.name, p => (p.t, p.required));

        static string[] Required(Type t) => t.GetProperties().Where(p => p.IsDefined(typeof(System.Runtime.CompilerServices.RequiredMemberAttribute), false))
            .Select(p => JsonNamingPolicy.SnakeCaseLower.ConvertName(p.Name)).ToArray();

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            var element = document.RootElement;
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
                throw new JsonException($"Each {NameOf(typeof(T))} needs a string \"type\".");
            var name = typeElement.GetString()!;
            var type = Types[name].Where(t => t.Required.All(p => element.TryGetProperty(p, out _))).Concat(Types[name]).Select(t => t.Type).FirstOrDefault()
                ?? throw new JsonException($"Unknown type \"{name}\".");
            var value = (T)(element.Deserialize(type, options) ?? throw new JsonException($"Empty \"{name}\"."));
            foreach (var property in new[] { "Operation", "Action" })
                if (type.GetProperty(property) is { CanWrite: true, PropertyType: var p } info && p == typeof(string) && info.GetValue(value) is null or "")
                    info.SetValue(value, name);
            return value;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
