/*
 * Recursively matches two JSON values kind by kind; values of differing kinds never match.
 */
using System.Text.Json;

namespace NanoCADBridge;

/// <summary>Compares property snapshots: the same structure and values, numbers within a relative 1e-9.</summary>
internal static class BlockMoveGeometry
{
    /// <summary>
    /// The tolerance scales with the larger magnitude, floored at 1e-9: 1e9 and 1e9+0.5 match
    /// because 0.5 ≤ 1. Arrays match in order, objects by name in any order. Strings, booleans and
    /// nulls compare raw text.
    /// </summary>
    internal static bool SameProperties(JsonElement a, JsonElement b) => (a.ValueKind, b.ValueKind) switch
    {
        (JsonValueKind.Number, JsonValueKind.Number) => Math.Abs(a.GetDouble() - b.GetDouble()) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(a.GetDouble()), Math.Abs(b.GetDouble()))),
        (JsonValueKind.Array, JsonValueKind.Array) => a.GetArrayLength() == b.GetArrayLength() && a.EnumerateArray().Zip(b.EnumerateArray()).All(p => SameProperties(p.First, p.Second)),
        (JsonValueKind.Object, JsonValueKind.Object) => a.EnumerateObject().Count() == b.EnumerateObject().Count()
            && a.EnumerateObject().All(p => b.TryGetProperty(p.Name, out var other) && SameProperties(p.Value, other)),
        var (x, y) when x == y => a.GetRawText() == b.GetRawText(),
        _ => false,
    };
}
