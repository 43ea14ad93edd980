using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A user variable created, changed or deleted.</summary>
internal sealed record ModelUserVariableChange(int index, string variable_id, string name, string expression, double? value, string change);
