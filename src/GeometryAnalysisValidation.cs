/*
 * Checks analyze_geometry's arguments and returns them with handles normalized and deduplicated.
 */
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Reads analyze_geometry's arguments: the entities to measure and whether to measure the distances between them.</summary>
internal static class GeometryAnalysisValidation
{
    internal sealed record Args(string[]? Handles, bool IncludeDistances = true);

    public static Args Parse(JsonElement arguments)
    {
        var args = Validation.Read<Args>(arguments);
        // Both limits count the raw list before deduplication, so 65 entries fail even when they
        // name fewer objects.
        if (args.Handles is not { Length: >= 1 and <= 64 }) throw new DomainException("INVALID_ARGUMENT", "handles must name 1 to 64 objects.");
        // Pairs grow quadratically: 16 handles give 16·15/2 = 120 distances.
        if (args.IncludeDistances && args.Handles.Length > 16) throw new DomainException("INVALID_ARGUMENT", "Distances are measured between at most 16 handles; set include_distances to false for more.");
        // Handles equal after NormalizeHandle collapse to one.
        return args with { Handles = args.Handles.Select(Validation.NormalizeHandle).Distinct().ToArray() };
    }
}
