using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A feature revolution an edit added or changed.</summary>
internal sealed record ModelFeatureRevolutionMapping(int index, EntityRef body, string feature_id, string change);
