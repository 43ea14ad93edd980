using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One element of a pattern an edit changed.</summary>
internal sealed record ModelPatternElementChange(int index, EntityRef body, string feature_id, int element, string change);
