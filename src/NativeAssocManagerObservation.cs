using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Observes the document variables a history item owns: that each exists, has a value and is hosted by that item.</summary>
internal static class NativeAssocManagerObservation
{
    internal const string Warning = "NATIVE_OWNED_METADATA_INCOMPLETE: One or more feature-owned variables could not be read or are not hosted by their feature. This is not a claim that the feature has no driving parameters; read get_model_variables before editing them.";

    /// <summary>One observation per non-null variable: name, expression, value, host, and complete when all are present and the host is the owner.</summary>
    internal static JsonElement[] Read(HistoryItem owner, IEnumerable<(string Role, McObjectId Variable)> variables, Action cancel)
    {
        using var manager = owner.DbEntity.Document?.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
        return variables.Where(v => !v.Variable.IsNull).Select(v =>
        {
            cancel();
            var info = manager?.GetVariableInfo(v.Variable);
            var value = double.NaN;
            var valued = manager?.GetVariableValue(v.Variable, out value) == true && double.IsFinite(value);
            var host = manager?.GetVariableHostObjectId(v.Variable) ?? McObjectId.Null;
            return Wire.Element(new
            {
                role = v.Role, owner_id = owner.ID.ToString(), variable_id = v.Variable.ToString(), name = info?.Name, expression = info?.Expression,
                value = valued ? value : (double?)null, host_object_id = ModelProfileDiscovery.Id(host), complete = info is not null && valued && host == owner.ID
            });
        }).ToArray();
    }

    internal static string[] Warnings(IEnumerable<JsonElement> observations) =>
        observations.Any(o => !o.GetProperty("complete").GetBoolean()) ? [Warning] : [];
}
