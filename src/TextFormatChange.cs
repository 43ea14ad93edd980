using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A text whose format an edit changed.</summary>
internal sealed record TextFormatChange(int index, EntityRef target, string change);
