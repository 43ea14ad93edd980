using Multicad;
using Multicad.Constants;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Entries of a part's contents that are not history items but drawing entities that history items
/// are built from: sources of sketch projections, revolution axes and rotation anchors.
/// </summary>
internal static class ProjectedHistorySources
{
    internal sealed record Source(string id, string handle, string[] projection_ids, string[] revolution_axis_ids, string[] rotation_anchor_ids);

    /// <summary>
    /// Each content entry that is no history item and that a projection, revolution axis or rotation of
    /// the same contents refers to. Every such source must be a live drawing entity and every
    /// projection that uses it must be hosted by a sketch of this body; otherwise the whole read fails
    /// with SOURCE_UNAVAILABLE or OBJECT_IDENTITY_MISMATCH.
    /// </summary>
    internal static Source[] Read(Mc3dSolid body, McObjectId[] contents, DocumentState state, Transaction tx, Action cancel)
    {
        var uses = new Dictionary<McObjectId, (List<string> Projections, List<string> Axes, List<string> Anchors)>();
        void Use(McObjectId source, McObjectId user, int role)
        {
            if (source.IsNull || source.GetObject() is HistoryItem || !contents.Contains(source)) return;
            if (!uses.TryGetValue(source, out var lists)) uses[source] = lists = (new(), new(), new());
            (role == 0 ? lists.Projections : role == 1 ? lists.Axes : lists.Anchors).Add(user.ToString());
        }
        foreach (var id in contents)
        {
            cancel?.Invoke();
            if (id.GetObjectOfType<ProjectionSketchEnt>() is { } projection)
            {
                Use(projection.SrcObjectID, id, 0);
                if (uses.ContainsKey(projection.SrcObjectID) && projection.HostSketchID.GetObjectOfType<PlanarSketch>()?.HostSolidID != body.ID)
                    throw new DomainException("OBJECT_IDENTITY_MISMATCH", "A source projection is not hosted by a sketch of this body.", false, new { projection_id = id.ToString() });
            }
            else if (id.GetObjectOfType<RevolveFeature>() is { } revolution) Use(revolution.Axis.ID, id, 1);
            else if (id.GetObjectOfType<AssocRotateFeature>() is { } rotation) foreach (var anchor in rotation.GetCriticalDependsOn()) Use(anchor, id, 2);
        }
        return uses.Select(pair =>
        {
            cancel?.Invoke();
            var handle = pair.Key.Handle;
            if (handle == 0 || !state.Document.Database.TryGetObjectId(new Handle(handle), out var entity) || entity.IsErased || entity.IsEffectivelyErased || tx.GetObject(entity, OpenMode.ForRead) is not Entity)
                throw new DomainException("SOURCE_UNAVAILABLE", "A history source is not a live drawing entity.", false, new { source_id = pair.Key.ToString() });
            return new Source(pair.Key.ToString(), Validation.NormalizeHandle(entity.Handle.ToString()), [.. pair.Value.Projections], [.. pair.Value.Axes], [.. pair.Value.Anchors]);
        }).ToArray();
    }
    /// <summary>An intentionally suppressed item whose inputs still resolve.</summary>
    internal static bool HealthySuppressed(HistoryItem item) => item.IsSuppressed && item.Status is McItemStatus.Ok or McItemStatus.NeedUpdate;

    /// <summary>Every item built from a source is healthy (Ok or intentionally suppressed); the exempt one may await its update.</summary>
    internal static void Healthy(McObjectId[] contents, Source[] sources, string? exempt = null)
    {
        foreach (var user in sources.SelectMany(s => s.projection_ids.Concat(s.revolution_axis_ids).Concat(s.rotation_anchor_ids)).Distinct())
        {
            var item = contents.FirstOrDefault(x => x.ToString() == user).GetObjectOfType<HistoryItem>();
            if (item is null || !(item.Status == McItemStatus.Ok || HealthySuppressed(item) ||
                string.Equals(user, exempt, StringComparison.OrdinalIgnoreCase) && item.Status == McItemStatus.NeedUpdate))
                throw new DomainException("SOURCE_UNAVAILABLE", "An item built from a projected source is not healthy.", false, new { item_id = user });
        }
    }
}
