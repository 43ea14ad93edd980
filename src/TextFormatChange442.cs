using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A text whose format an edit changed.</summary>
internal sealed record TextFormatChange442(int index, EntityRef target, string change);
