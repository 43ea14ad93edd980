using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// The targeted filters of query_objects and get_selection (block, text, bounds) and the compact
/// read of inspect_objects' detail_sections.
/// </summary>
internal static class CadTargetedRead
{
    /// <summary>Block references whose definition has this name (case-insensitive).</summary>
    internal sealed record BlockQuery(string Name);
    /// <summary>Text, multiline text and attribute values that contain this text.</summary>
    internal sealed record TextQuery(string Contains, bool CaseSensitive = false);
    /// <summary>Entities whose extents meet (mode intersects) or lie inside (mode inside) this box.</summary>
    internal sealed record BoundsQuery(double[] Min, double[] Max, string Mode = "intersects");

    static readonly string[] Sections = ["geometry", "properties", "editing", "bounds"];

    public static bool MatchBlock(Entity entity, BlockQuery? query, Transaction tr, Action cancel)
    {
        if (query is null) return true;
        cancel();
        return entity is BlockReference reference && tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord definition
            && string.Equals(definition.Name, query.Name, StringComparison.OrdinalIgnoreCase);
    }

    public static bool MatchText(Entity entity, TextQuery? query, Action cancel)
    {
        if (query is null) return true;
        cancel();
        var comparison = query.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        IEnumerable<string> texts = entity switch
        {
            DBText text => [text.TextString],
            MText mtext => [mtext.Text],
            BlockReference reference => reference.AttributeCollection.Select(id => id.GetObject(OpenMode.ForRead)).OfType<AttributeReference>().Select(a => a.TextString),
            _ => [],
        };
        return texts.Any(t => t.Contains(query.Contains, comparison));
    }

    /// <summary>unavailable is true when the filter rejected the entity because its extents could not be evaluated.</summary>
    public static bool MatchBounds(Entity entity, BoundsQuery? query, Action cancel, out bool unavailable)
    {
        unavailable = false;
        if (query is null) return true;
        cancel();
        if (entity.Bounds is not { } box) { unavailable = true; return false; }
        double[] min = [box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z], max = [box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z];
        return Enumerable.Range(0, 3).All(i => query.Mode == "inside" ? min[i] >= query.Min[i] && max[i] <= query.Max[i] : max[i] >= query.Min[i] && min[i] <= query.Max[i]);
    }

    /// <summary>How the targeted filters matched, so a client can tell an empty page from skipped entities.</summary>
    public static object Semantics(Arguments args, int unavailableBounds) => new
    {
        block = args.QueryBlock is null ? null : "block_reference_definition_name_case_insensitive",
        text = args.QueryText is null ? null : args.QueryText.CaseSensitive ? "contains_ordinal" : "contains_case_insensitive",
        bounds = args.QueryBounds is null ? null : args.QueryBounds.Mode == "inside" ? "extents_inside_box" : "extents_intersect_box",
        bounds_unavailable_count = unavailableBounds,
    };

    /// <summary>Only the requested sections of an entity's read; its summary always comes along.</summary>
    public static object Compact(Entity entity, EntitySummary summary, string[] sections, CancellationToken cancellation)
    {
        if (sections.FirstOrDefault(s => !Sections.Contains(s)) is { } unknown)
            throw new DomainException("INVALID_ARGUMENT", "Unknown detail section.", false, new { section = unknown, sections = Sections });
        var detail = sections.Contains("geometry") || sections.Contains("editing") ? EntityAdapter.Detail(entity, summary, cancellation, false, true) : null;
        return new
        {
            summary,
            geometry = sections.Contains("geometry") ? detail!.geometry : null,
            properties = sections.Contains("properties") ? EntityAdapter.StoredProperties(entity) : null,
            editing = sections.Contains("editing") ? detail!.editing : null,
            bounds = sections.Contains("bounds") && entity.Bounds is { } box ? new { min = new[] { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z }, max = new[] { box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z } } : null,
        };
    }
}
