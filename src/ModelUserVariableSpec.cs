using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// A user variable of the drawing: create (Name, Expression), set (VariableId, Expression) or delete
/// (VariableId). ExpectedExpression, when given, must be the current expression.
/// </summary>
[WireType("create_model_user_variable", "set_model_user_variable", "delete_model_user_variable")]
internal sealed class ModelUserVariableSpec : EditSpec
{
    public string Operation { get; init; } = "";
    public string? VariableId { get; init; }
    public string? Name { get; init; }
    public string? Expression { get; init; }
    public string? ExpectedExpression { get; init; }
}
