using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The copies a repetition made of a source.</summary>
internal sealed record RepetitionResult(int index, EntityRef source, EntityRef[] copies);
