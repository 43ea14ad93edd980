using System.Text.Json;
using Multicad;
using Multicad.Constants;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>A work plane resolved by id and captured as it stands: its read, datum_token and a stored record with its direct dependents.</summary>
internal static class ModelDatumPlaneState
{
    internal sealed record Snapshot(WorkPlane Plane, McObjectId Body, McDocument Document, ModelDatumPlaneRead Read, string Token, JsonElement Stored);

    /// <summary>A live work plane of the owner's drawing with this id (OBJECT_NOT_FOUND otherwise).</summary>
    internal static WorkPlane Resolve(string id, McDocument owner, Action cancel)
    {
        cancel();
        var found = owner.GetObjectIds().FirstOrDefault(x => x.ToString().Equals(id, StringComparison.OrdinalIgnoreCase)).GetObjectOfType<WorkPlane>();
        if (found is null || found.Status == McItemStatus.Erased)
            throw new DomainException("OBJECT_NOT_FOUND", "No live work plane has this id.", false, new { id });
        return found;
    }

    /// <summary>The token is the datum_token inspect_model_history reports for the plane (with the body's handle when the body hosts it).</summary>
    internal static Snapshot Capture(WorkPlane plane, Mc3dSolid body, DocumentState state, Transaction tx, Action cancel)
    {
        cancel();
        var handle = plane.HostSolidID == body.ID
            ? Validation.NormalizeHandle(ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel).Handle.ToString()) : null;
        var read = ModelDatumPlaneReader.Describe(plane, handle);
        var dependents = plane.GetDependent().Select(id => id.ToString()).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        return new(plane, body.ID, plane.DbEntity.Document ?? ModelProfileDiscovery.OwnerDocument(body, state), read, read.datum_token,
            Wire.Element(new { datum = read, dependents }));
    }

    /// <summary>An offset work plane of the body for revision: its revision_token must be current.</summary>
    internal static WorkPlane Revised(Mc3dSolid body, string handle, string id, string token, DocumentState state, Transaction tx, Action cancel)
    {
        var read = ModelDatumPlaneRevisionReader.Read(handle, [id], new Arguments(), state, tx, cancel)[0];
        ModelHistoryWrite.Need(read.revision_token == token, "PRECONDITION_FAILED", "Read the work plane's current revision_token first.", new { datum_id = id });
        var plane = ModelHistoryWrite.Member<WorkPlane>(body, id, cancel);
        ModelHistoryWrite.Need(!plane.ParamVarID.IsNull && plane.GetDefinitionParams() is [_], "UNSUPPORTED_ENTITY_TYPE", "Only an offset work plane is revised here.", new { datum_id = id });
        return plane;
    }

    /// <summary>True when the plane lies parallel to its base at this distance along the base's normal.</summary>
    internal static bool IsOffset(WorkPlane plane, double offset)
    {
        var source = plane.GetDefinitionParams()?.FirstOrDefault()?.ID ?? McObjectId.Null;
        using var at = plane.Position;
        using var basis = source.GetObjectOfType<WorkPlane>()?.Position ?? Service.GetFEVGeometry(source)?.Plane;
        return at is not null && basis is not null && Math.Abs(Math.Abs(at.Normal.DotProduct(basis.Normal)) - 1) <= 1e-9
            && Math.Abs((at.Origin - basis.Origin).DotProduct(basis.Normal) - offset) <= 1e-9 * Math.Max(1, Math.Abs(offset));
    }
}
