namespace NanoCADBridge;

/// <summary>
/// set_model_parameter: a model parameter's new value or expression. ScopeHandles, when given,
/// names the bodies a multi-expression spans; UsesExpressionPlan asks for the expression plan
/// of the parameter graph.
/// </summary>
internal sealed record ModelParameterArguments(string BridgeId, string DocumentId, string ExpectedRevision, string OperationId) : IWriteArguments
{
    public string[]? ScopeHandles { get; init; }
    public bool UsesExpressionPlan { get; init; }
}
