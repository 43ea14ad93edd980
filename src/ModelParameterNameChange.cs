using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A model parameter renamed.</summary>
internal sealed record ModelParameterNameChange(int index, string variable_id, string old_name, string new_name);
