using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Reads work planes of one body for revision.</summary>
internal static class ModelDatumPlaneRevisionReader
{
    /// <summary>
    /// Each id must name a work plane in the body's current history and hosted by it (OUT_OF_SCOPE
    /// otherwise). The token covers the plane, its parameter, its dependents and the body's last item.
    /// </summary>
    internal static ModelDatumPlaneRevisionRead[] Read(string handle, string[] ids, Arguments args, DocumentState state, Transaction tx, Action cancel)
    {
        var body = ModelProfileDiscovery.Body(handle, state, tx);
        using var variables = ModelProfileDiscovery.OwnerDocument(body, state).GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
        var budget = new ModelInventoryBudget(cancel);
        return ids.Select(id =>
        {
            var plane = ModelProfileDiscovery.Find<WorkPlane>(body, id, cancel);
            if (plane.HostSolidID != body.ID) throw new DomainException("OUT_OF_SCOPE", "The work plane is not hosted by the requested body.", false, new { id });
            var value = double.NaN;
            var valued = !plane.ParamVarID.IsNull && variables.GetVariableValue(plane.ParamVarID, out value) && double.IsFinite(value);
            var read = new ModelDatumPlaneRevisionRead(ModelDatumPlaneReader.Describe(plane, Validation.NormalizeHandle(handle)),
                plane.ParamVarID.IsNull ? null : variables.GetVariableInfo(plane.ParamVarID)?.Expression, valued ? value : null,
                plane.GetAllDependent(false).Select(x => x.ToString()).ToArray(), body.LastPartItemID.ToString(), "");
            read = read with { revision_token = ModelProfileDiscovery.Token(read) };
            budget.Add(read);
            return read;
        }).ToArray();
    }
}
