using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A boolean of regions an edit ran.</summary>
internal sealed record RegionBooleanChange(int index, EntityRef target, EntityRef[] tools, string operation);
