using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A revolution feature an edit added or changed.</summary>
internal sealed record ModelRevolutionChange(int index, EntityRef body, string feature_id, string change);
