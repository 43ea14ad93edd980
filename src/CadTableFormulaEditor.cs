using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Comparisons for table formula edits.</summary>
internal static class CadTableFormulaEditor
{
    /// <summary>Whether two values serialize to the same wire JSON: field by field, doubles bit-exact as their shortest text.</summary>
    internal static bool Exact(object? a, object? b) => JsonSerializer.Serialize(a, Wire.Json) == JsonSerializer.Serialize(b, Wire.Json);
}
