using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A solid separated into its disjoint parts.</summary>
internal sealed record SolidSeparationMapping(int index, EntityRef source, EntityRef[] parts);
