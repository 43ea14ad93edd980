using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A body placement an edit changed.</summary>
internal sealed record ModelPlacementChange(int index, EntityRef body, string feature_id, double[] transform);
