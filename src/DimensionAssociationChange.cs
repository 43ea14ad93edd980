using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A dimension whose association an edit changed: its new token, its association and sources, and what to know about them.</summary>
internal sealed record DimensionAssociationChange(int index, EntityRef target, string association_token, string? association, string?[] sources, string[] warnings);
