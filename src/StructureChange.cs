using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One record modify_structure touched: the operation at its index, the record, its kind and name.</summary>
internal sealed record StructureChange(int index, string operation, EntityRef target, string kind, string? name, bool created = false, object? details = null);
