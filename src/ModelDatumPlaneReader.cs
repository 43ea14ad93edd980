/*
 * Lists datum planes for reading: every document construction plane, one per GCSElementType and
 * with no body handle, followed by each work plane found in Model Space bodies, paired with its
 * body's handle. Read can page this combined list, adds any planes requested by id, and describes
 * each one after a cancellation check. Describe turns a plane into a ModelDatumPlaneRead and fills
 * in its token last.
 */
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Finds the work planes of the drawing: its global construction planes and those in Model Space bodies' histories.</summary>
internal static class ModelDatumPlaneReader
{
    internal sealed record Discovery(object? Inventory, ModelDatumPlaneRead[] Planes);

    internal static Discovery Read(DocumentState state, Transaction tx, Action cancel, bool include, string? cursor, string[]? ids, string[] handles)
    {
        var history = ModelProfileDiscovery.DrawingDocument(state).Get3dHistory();
        var all = Enum.GetValues<GCSElementType>().Select(type => (Plane: history.GetGCSElement(type), Handle: (string?)null))
            .Concat(ModelProfileDiscovery.Members<WorkPlane>(state, tx, cancel).Select(x => (Plane: x.Item, Handle: (string?)x.Handle))).ToList();
        // When include is false the page is empty and no inventory is reported, so the result
        // rests on the requested ids alone.
        var (page, inventory) = include ? ModelProfileDiscovery.Page(all, cursor, state, "document_construction_and_model_space_body_histories") : ([], null);
        var planes = ModelProfileDiscovery.WithRequested(page, all, ids, x => x.Plane.ID.ToString()).Select(x => { cancel(); return Describe(x.Plane, x.Handle); }).ToArray();
        return new(inventory, planes);
    }

    /// <summary>The plane as it stands now; the token covers every other field.</summary>
    internal static ModelDatumPlaneRead Describe(WorkPlane plane, string? bodyHandle)
    {
        using var position = plane.Position;
        // A null Position gives empty arrays for the origin and all three axes instead of failing;
        // the origin is taken as a vector from the world origin, so a plane at (1,2,3) reports
        // [1,2,3].
        double[] V(Func<Plane3d, Vector3d> part) => position is null ? [] : [part(position).X, part(position).Y, part(position).Z];
        var read = new ModelDatumPlaneRead(plane.ID.ToString(), ModelProfileDiscovery.Id(plane.HostSolidID), bodyHandle, plane.Name, plane.Status.ToString(),
            plane.IsSuppressed, plane.IsBeyondEndOfPart, plane.DefinitionType.ToString(), (plane.GetDefinitionParams() ?? []).Select(p => p.ID.ToString()).ToArray(),
            ModelProfileDiscovery.Id(plane.ParamVarID), V(p => p.Origin - Point3d.Origin), V(p => p.DirU), V(p => p.DirV), V(p => p.Normal), "");
        // The token is computed while datum_token is still empty, so it covers every other field
        // and not itself.
        return read with { datum_token = ModelProfileDiscovery.Token(read) };
    }
}
