using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>rename_model_parameter: the variable VariableId is called Name; expressions naming it follow. ExpectedName, when given, must be its current name.</summary>
[WireType("rename_model_parameter")]
internal sealed class ModelParameterNameSpec : EditSpec
{
    public string? VariableId { get; init; }
    public string? Name { get; init; }
    public string? ExpectedName { get; init; }
}
