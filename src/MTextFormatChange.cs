using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A multiline text whose format an edit changed; warnings name what it could not keep.</summary>
internal sealed record MTextFormatChange(int index, EntityRef target, string[]? warnings);
