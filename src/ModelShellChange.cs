using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A shell feature an edit added or changed.</summary>
internal sealed record ModelShellChange(int index, EntityRef body, string feature_id, double thickness);
