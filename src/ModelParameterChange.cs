namespace NanoCADBridge;

/// <summary>A variable set by the edit ("set") or computed again from one it names ("recomputed"); old fields are null for a new one.</summary>
internal sealed record ModelParameterChange(string variable_id, string name, string? old_expression, string expression, double? old_value, double? value,
    string change, string? host_object_id);
