namespace NanoCAD.Contracts;

/// <summary>A copy an edit made: the source entity and the new one.</summary>
public sealed record CopyMapping(EntityRef source, EntityRef copy);
