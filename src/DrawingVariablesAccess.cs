using System.Globalization;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The drawing's own (ACAD network) variables: those not hosted by a model history item.</summary>
internal static class DrawingVariablesAccess
{
    /// <summary>One variable as stored; Downstream, Objects and Constraints stay null where the native side gives no inventory.</summary>
    internal sealed record Variable(McObjectId Id, string? Name, string? Type, string? Expression, double? Value, bool Angular, string MetadataSource,
        McObjectId Host, List<McObjectId>? Downstream, List<McObjectId>? Objects, List<McObjectId>? Constraints);

    internal static IReadOnlyList<Variable> Read(McDocument sheet, Action cancel)
    {
        using var manager = sheet.GetDocumentVariablesManager(Constraint2dNetType.ACAD);
        var ids = manager.GetAllVariables() ?? throw new DomainException("VARIABLES_UNAVAILABLE", "The drawing variable inventory is unavailable; no empty-inventory claim is made.");
        var result = new List<Variable>();
        foreach (var id in ids.OrderBy(i => i.ToString(), StringComparer.Ordinal))
        {
            cancel();
            var host = manager.GetVariableHostObjectId(id);
            if (!host.IsNull && host.GetObject() is HistoryItem) continue;
            var info = manager.GetVariableInfo(id);
            double? value = manager.GetVariableValue(id, out var v) && double.IsFinite(v) ? v : null;
            result.Add(new(id, info?.Name, info?.Type.ToString(), info?.Expression, value, manager.IsAngularValue(id),
                info is null ? "variable_id_only" : "native_variable_manager", host, manager.GetDependentOnVariables(id), manager.GetDependentOn3dObjects(id), null));
        }
        return result;
    }

    /// <summary>
    /// The stored value of a constraint's variable (degrees for angles), or its expression when that is a
    /// plain number; false when the variable is unknown to the sheet's manager or its name differs.
    /// </summary>
    internal static bool TryConstraintValue(McDocument sheet, McObjectId variable, string? name, string? expression, bool angular, out double value)
    {
        value = double.NaN;
        using var manager = sheet.GetDocumentVariablesManager(Constraint2dNetType.ACAD);
        var info = manager.GetVariableInfo(variable);
        if (info is null || name is not null && !string.Equals(info.Name, name, StringComparison.OrdinalIgnoreCase) || manager.IsAngularValue(variable) != angular) return false;
        if (manager.GetVariableValue(variable, out var stored) && double.IsFinite(stored)) value = stored;
        else if (double.TryParse(expression ?? info.Expression, NumberStyles.Float, CultureInfo.InvariantCulture, out var literal) && double.IsFinite(literal)) value = literal;
        return double.IsFinite(value);
    }
}
