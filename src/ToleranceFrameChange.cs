using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A tolerance frame an edit changed, with its new text.</summary>
internal sealed record ToleranceFrameChange(int index, EntityRef target, string text);
