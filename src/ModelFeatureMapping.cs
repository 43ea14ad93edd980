using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A model feature an edit added or changed.</summary>
internal sealed record ModelFeatureMapping(int index, EntityRef body, string feature_id, string kind);
