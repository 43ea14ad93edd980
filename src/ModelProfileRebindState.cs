using System.Text.Json;

namespace NanoCADBridge;

/// <summary>Compares two stored JSON records of native state.</summary>
internal static class ModelProfileRebindState
{
    /// <summary>
    /// True when both records hold the same values: objects with the same property names (in any
    /// order) and equivalent values, arrays element by element in order, numbers equal within a
    /// relative 1e-9, strings ordinally. cancel runs once per compared value.
    /// </summary>
    internal static bool Equivalent(JsonElement before, JsonElement after, Action cancel)
    {
        cancel();
        if (before.ValueKind != after.ValueKind) return false;
        switch (before.ValueKind)
        {
            case JsonValueKind.Object:
                var left = before.EnumerateObject().ToList();
                var right = after.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
                return left.Count == right.Count && left.All(p => right.TryGetValue(p.Name, out var value) && Equivalent(p.Value, value, cancel));
            case JsonValueKind.Array:
                return before.GetArrayLength() == after.GetArrayLength() && before.EnumerateArray().Zip(after.EnumerateArray()).All(pair => Equivalent(pair.First, pair.Second, cancel));
            case JsonValueKind.Number:
                double a = before.GetDouble(), b = after.GetDouble();
                return Math.Abs(a - b) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
            case JsonValueKind.String:
                return before.GetString() == after.GetString();
            default:
                return true;
        }
    }
}
