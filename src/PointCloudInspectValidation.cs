using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Reads inspect_point_cloud's arguments: the clouds to describe and whether to compute their shape features.</summary>
internal static class PointCloudInspectValidation
{
    internal sealed record Args(string[]? Handles, bool IncludeFeatures = true);

    public static Args Parse(JsonElement arguments)
    {
        var args = Validation.Read<Args>(arguments);
        if (args.Handles is not { Length: >= 1 and <= 16 }) throw new DomainException("INVALID_ARGUMENT", "handles must name 1 to 16 point clouds.");
        return args with { Handles = args.Handles.Select(Validation.NormalizeHandle).Distinct().ToArray() };
    }
}
