using System.Globalization;
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Numeric drivers of a feature (its parameter variables): an expression that is a formula drives
/// the value and is kept unless the edit asks for another value.
/// </summary>
internal static class ModelNumericDriverEditor
{
    internal static string? Expression(HistoryItem owner, McObjectId variable)
    {
        using var variables = owner.DbEntity.Document?.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
        return variable.IsNull ? null : variables?.GetVariableInfo(variable)?.Expression;
    }

    internal static bool IsFormula(string? expression) =>
        expression is not null && !double.TryParse(expression, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    /// <summary>The formula to keep: the driver's formula when no value or its current value is asked for, else null.</summary>
    internal static string? RetainedExpression(HistoryItem owner, McObjectId variable, double? requested)
    {
        var expression = Expression(owner, variable);
        if (!IsFormula(expression)) return null;
        using var variables = owner.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
        return requested is null || variables.GetVariableValue(variable, out var value) && ModelParameterSnapshot.Near(value, requested.Value) ? expression : null;
    }

    internal static void VerifyRetained(HistoryItem owner, Dictionary<McObjectId, string> expected)
    {
        foreach (var (variable, expression) in expected)
            if (Expression(owner, variable) != expression)
                throw new DomainException("MODEL_STATE_UNAVAILABLE", "A formula driver was not retained.", false, new { variable_id = variable.ToString() });
    }

    /// <summary>
    /// A numeric change must target a finite value of a literal driver hosted by the owner, and every
    /// object it drives must belong to this body's history.
    /// </summary>
    internal static void ValidateChangeScope(HistoryItem owner, McObjectId variable, double value, Mc3dSolid body, McObjectId[] contents,
        ModelViewFollowers.Snapshot views, Action? cancel)
    {
        cancel?.Invoke();
        using var variables = owner.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
        if (!double.IsFinite(value) || variables.GetVariableHostObjectId(variable) != owner.ID)
            throw new DomainException("INVALID_ARGUMENT", "The driver is not a finite parameter of the feature.", false, new { variable_id = variable.ToString() });
        if (IsFormula(Expression(owner, variable)))
            throw new DomainException("MODEL_STATE_UNAVAILABLE", "The driver is a formula; edit its expression instead.", false, new { variable_id = variable.ToString() });
        var driven = variables.GetDependentOn3dObjects(variable) ?? [];
        if (driven.Any(x => x != body.ID && !contents.Contains(x) && !views.Views.Contains(x)))
            throw new DomainException("OUT_OF_SCOPE", "The driver also drives objects outside this body.", false, new { variable_id = variable.ToString() });
    }
}
