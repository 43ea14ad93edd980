using Multicad;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>The history source of patterns that repeat a single feature.</summary>
internal static class ModelPatternSources
{
    /// <summary>
    /// The id of the one feature a pattern repeats, when it has exactly one source item and that item
    /// stands earlier in the same history; null otherwise (several sources, or a source outside the
    /// history or after the pattern).
    /// </summary>
    internal static string? LegacySource(ArrayFeature pattern, McObjectId[] history, Action cancel)
    {
        cancel();
        if (pattern.SourceItemsCount != 1) return null;
        var source = pattern.GetSourceItemFeature(0);
        var at = Array.IndexOf(history, source);
        return !source.IsNull && at >= 0 && at < Array.IndexOf(history, pattern.ID) ? source.ToString() : null;
    }
}
