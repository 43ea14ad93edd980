using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One element of a pattern an edit suppressed or restored: its two indices (circular: index, 0).</summary>
internal sealed record ModelPatternElementChange(int index, EntityRef body, string feature_id, int[] element, bool suppressed);
