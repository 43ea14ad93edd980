using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A feature an edit suppressed or restored.</summary>
internal sealed record ModelFeatureSuppressionChange(int index, EntityRef body, string feature_id, bool suppressed);
