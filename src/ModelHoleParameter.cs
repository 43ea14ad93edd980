using System.Globalization;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// The document variables that drive a hole's two edge offsets, found among the variables the hole
/// hosts by the values its placement holds, and the numeric edit of those offsets through them.
/// </summary>
internal static class ModelHoleParameter
{
    internal sealed record Binding(McObjectId Variable, string Role, string Unit, double Value);
    /// <summary>The requested offsets, their variables and the literal expressions they are given.</summary>
    internal sealed record NumericEdit(McObjectId FirstVariable, double First, McObjectId SecondVariable, double Second, IReadOnlyDictionary<McObjectId, string> ExpectedExpressions);

    static void Need(bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }

    /// <summary>The variables an item hosts that have a value.</summary>
    internal static List<(McObjectId Id, double Value)> Hosted(HistoryItem item, Action cancel)
    {
        using var variables = item.DbEntity.Document?.GetDocumentVariablesManager(Constraint2dNetType.eSketch);
        var result = new List<(McObjectId, double)>();
        foreach (var id in variables?.GetAllVariables() ?? [])
        {
            cancel();
            if (variables!.GetVariableHostObjectId(id) == item.ID && variables.GetVariableValue(id, out var value)) result.Add((id, value));
        }
        return result;
    }

    /// <summary>Offsets of a two-edge placement bound to the hosted variable holding each; none for other placements.</summary>
    internal static IReadOnlyList<Binding> Observe(HoleFeature hole, Action cancel)
    {
        var placement = hole.GetPlacement();
        if (placement is null || placement.DefType != IppDefinitionType.Dif_TwoEdges) return [];
        var hosted = Hosted(hole, cancel);
        var first = hosted.Where(v => ModelParameterSnapshot.Near(v.Value, placement.Param1)).ToList();
        var second = hosted.Where(v => ModelParameterSnapshot.Near(v.Value, placement.Param2)).ToList();
        Need(first.Count <= 1 && second.Count <= 1 && !(first.Count == 1 && second.Count == 1 && first[0].Id == second[0].Id),
            "HOLE_PARAMETER_AMBIGUOUS", "Hole offset variables cannot be told apart by their values.");
        return first.Select(v => new Binding(v.Id, "hole_offset1", "Millimeters", v.Value))
            .Concat(second.Select(v => new Binding(v.Id, "hole_offset2", "Millimeters", v.Value))).ToList();
    }

    /// <summary>Checks that both offsets have their own variable and the sector stays, and plans literal expressions for offset1 and offset2.</summary>
    internal static NumericEdit PrepareNumeric(HoleFeature hole, JsonElement definition, Action cancel)
    {
        var placement = hole.GetPlacement();
        Need(placement?.DefType == IppDefinitionType.Dif_TwoEdges, "INVALID_ARGUMENT", "Numeric offset edits require a TwoEdges hole placement.");
        Need(!definition.TryGetProperty("sector", out var sector) || sector.GetInt32() == placement!.Sector, "INVALID_ARGUMENT",
            "A numeric offset edit keeps the placement sector.");
        var bound = Observe(hole, cancel);
        var first = bound.SingleOrDefault(b => b.Role == "hole_offset1");
        var second = bound.SingleOrDefault(b => b.Role == "hole_offset2");
        Need(first is not null && second is not null, "MODEL_STATE_UNAVAILABLE", "The hole offsets have no observable driving variables.");
        double a = definition.GetProperty("offset1").GetDouble(), b = definition.GetProperty("offset2").GetDouble();
        Need(double.IsFinite(a) && double.IsFinite(b), "INVALID_ARGUMENT", "Hole offsets must be finite.");
        return new(first!.Variable, a, second!.Variable, b, new Dictionary<McObjectId, string>
        {
            [first.Variable] = a.ToString("R", CultureInfo.InvariantCulture),
            [second.Variable] = b.ToString("R", CultureInfo.InvariantCulture)
        });
    }

    internal static void ApplyNumeric(HoleFeature hole, NumericEdit edit)
    {
        using var variables = hole.DbEntity.Document?.GetDocumentVariablesManager(Constraint2dNetType.eSketch);
        foreach (var (variable, expression) in edit.ExpectedExpressions)
            Need(variables?.SetVariableExpression(variable, expression) == true, "MODEL_UPDATE_FAILED", "A hole offset variable rejected its expression.");
    }

    /// <summary>The placement reads the requested offsets and each variable keeps its planned expression.</summary>
    internal static void VerifyNumeric(HoleFeature? hole, NumericEdit edit)
    {
        var placement = hole?.GetPlacement();
        using var variables = hole?.DbEntity.Document?.GetDocumentVariablesManager(Constraint2dNetType.eSketch);
        Need(placement is not null && variables is not null && ModelParameterSnapshot.Near(placement.Param1, edit.First) && ModelParameterSnapshot.Near(placement.Param2, edit.Second)
            && edit.ExpectedExpressions.All(p => variables.GetVariableInfo(p.Key)?.Expression == p.Value && variables.GetVariableHostObjectId(p.Key) == hole!.ID),
            "MODEL_UPDATE_FAILED", "The hole offsets or their variables differ from the numeric edit.");
    }
}
