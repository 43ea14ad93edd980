/*
 * Validates analyze_point_cloud arguments read from JSON into Args, throwing INVALID_ARGUMENT for
 * the first field that fails. Bounds and section_plane are checked only when present. A valid Args
 * is returned as read, except that its handle is normalized.
 */
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Reads analyze_point_cloud's arguments: one cloud, an optional crop box, a page of its points,
/// an optional section slab and the query points whose nearest cloud points are measured.
/// Points and vectors are [x, y, z] in WCS.
/// </summary>
internal static class PointCloudAnalysisValidation
{
    internal sealed record Box(double[]? Min, double[]? Max);
    internal sealed record Slab(double[]? Origin, double[]? Normal, double Thickness);
    internal sealed record Args(string? Handle, int StartIndex = 0, int MaxPoints = 500, Box? Bounds = null, Slab? SectionPlane = null, double[][]? NearestTo = null);

    static DomainException Invalid(string message) => new("INVALID_ARGUMENT", message);
    static void Triple(double[]? value, string name)
    {
        // A null array, a length other than three, or any NaN or infinity all fail with the same
        // message.
        if (value is not { Length: 3 } || !value.All(double.IsFinite)) throw Invalid(name + " must be three finite numbers.");
    }

    public static Args Parse(JsonElement arguments)
    {
        var args = Validation.Read<Args>(arguments);
        if (args.Handle is null) throw Invalid("handle must name one point cloud.");
        if (args.StartIndex < 0) throw Invalid("start_index must not be negative.");
        // The range is inclusive, so zero points is allowed.
        if (args.MaxPoints is < 0 or > 5000) throw Invalid("max_points must be between 0 and 5000.");
        if (args.Bounds is { } box)
        {
            Triple(box.Min, "bounds.min"); Triple(box.Max, "bounds.max");
            // Triple has already rejected null or short arrays, so indexing both is in range.
            // Equal values are allowed: min [0,0,0] and max [0,5,5] give a flat box.
            if (Enumerable.Range(0, 3).Any(i => box.Min![i] > box.Max![i])) throw Invalid("bounds.min must not exceed bounds.max.");
        }
        if (args.SectionPlane is { } slab)
        {
            Triple(slab.Origin, "section_plane.origin"); Triple(slab.Normal, "section_plane.normal");
            // The normal need not be unit length. Only the all-zero vector fails, so [0,0,2]
            // passes.
            if (slab.Normal!.All(v => v == 0)) throw Invalid("section_plane.normal must not be zero.");
            if (!double.IsFinite(slab.Thickness) || slab.Thickness <= 0) throw Invalid("section_plane.thickness must be positive.");
        }
        // The count is checked before any point, so 101 points fail without checking their values.
        // A missing list counts as empty.
        if (args.NearestTo is { Length: > 100 }) throw Invalid("nearest_to takes at most 100 points.");
        foreach (var point in args.NearestTo ?? []) Triple(point, "nearest_to point");
        return args with { Handle = Validation.NormalizeHandle(args.Handle) };
    }
}
