using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A user variable created, set or deleted (change: create, set, delete); value is null when it does not evaluate.</summary>
internal sealed record ModelUserVariableChange(int index, string variable_id, string name, string expression, double? value, string change);
