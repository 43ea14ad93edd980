using System.Text.Json;

namespace NanoCADBridge;

/// <summary>Compares observed native parameters: numbers within a relative tolerance, JSON snapshots structurally.</summary>
internal static class ModelParameterSnapshot
{
    /// <summary>Equal within 1e-9 of the larger magnitude (absolute below 1); NaN or infinity is never near.</summary>
    internal static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// <summary>
    /// Same kinds, same property names (any order) and array lengths, equal strings and booleans,
    /// and numbers that are Near.
    /// </summary>
    internal static bool Equivalent(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind) return false;
        switch (a.ValueKind)
        {
            case JsonValueKind.Number: return a.GetRawText() == b.GetRawText() || Near(a.GetDouble(), b.GetDouble());
            case JsonValueKind.String: return a.GetString() == b.GetString();
            case JsonValueKind.Array:
                return a.GetArrayLength() == b.GetArrayLength() && a.EnumerateArray().Zip(b.EnumerateArray()).All(p => Equivalent(p.First, p.Second));
            case JsonValueKind.Object:
                var left = a.EnumerateObject().ToList();
                if (left.Count != b.EnumerateObject().Count()) return false;
                return left.All(p => b.TryGetProperty(p.Name, out var other) && Equivalent(p.Value, other));
            default: return true;
        }
    }
}
