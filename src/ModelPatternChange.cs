using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A pattern feature an edit added or changed.</summary>
internal sealed record ModelPatternChange(int index, EntityRef body, string feature_id, string kind);
