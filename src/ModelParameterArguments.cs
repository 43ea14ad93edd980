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
    /// <summary>The body whose history holds ParameterId (plain value and expression plan).</summary>
    public string? Handle { get; init; }
    /// <summary>The variable id (mc_id of get_model_variables).</summary>
    public string? ParameterId { get; init; }
    public double? Value { get; init; }
    public string? Expression { get; init; }
    /// <summary>The expression the client last read; a different current one is stale.</summary>
    public string? ExpectedExpression { get; init; }
    /// <summary>The multi-expression: parameters of the ScopeHandles bodies set together.</summary>
    public Assignment[]? Expressions { get; init; }

    internal sealed record Assignment(string ParameterId, string Expression, string? ExpectedExpression = null);
}
