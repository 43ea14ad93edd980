/*
 * Direct solids that documentation depends on: a solid is documented when entities (views,
 * sections, annotations) hold it as a persistent reactor. Capture records, before an edit, which
 * objects document each selected solid; RefreshAndVerify, after commit, requires that every
 * documenting object survived the edit still linked to each retained solid, and that the erased
 * bodies are gone.
 */
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class DirectSolidDocumentation
{
    /// <summary>Each documented solid by handle, with the handles of the entities documenting it.</summary>
    internal sealed record Snapshot(Dictionary<string, string[]> Documenting);

    static string[] Documenting(Solid3d solid, Transaction tr)
    {
        using var reactors = solid.GetPersistentReactorIds();
        return reactors.Cast<ObjectId>().Where(id => id.IsValid && !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Entity)
            .Select(id => Validation.NormalizeHandle(id.Handle.ToString())).Distinct(StringComparer.Ordinal).ToArray();
    }

    internal static bool Documented(Solid3d solid, Transaction tr) => Documenting(solid, tr).Length > 0;

    internal static Snapshot Capture(Document document, IEnumerable<string> handles, Action cancel)
    {
        var db = document.Database; var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var handle in handles.Select(Validation.NormalizeHandle).Distinct(StringComparer.Ordinal))
        {
            cancel();
            if (tr.GetObject(CadStructureWriter.Find(db, handle), OpenMode.ForRead) is Solid3d solid && Documenting(solid, tr) is { Length: > 0 } documenting)
                map[handle] = documenting;
        }
        return new Snapshot(map);
    }

    /// <summary>
    /// Runs after commit. Additions are new bodies (slices), erasures the erased handles, and
    /// erasableBodies the undocumented solids the request erased.
    /// </summary>
    internal static void RefreshAndVerify(Document document, Snapshot snapshot, string[] additions, string[] erasures, HashSet<string> erasableBodies)
    {
        var db = document.Database; var erased = erasures.ToHashSet(StringComparer.Ordinal);
        using var tr = db.TransactionManager.StartTransaction();
        ObjectId Id(string handle) => db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out var id) ? id : ObjectId.Null;
        foreach (var body in erasableBodies.Select(Validation.NormalizeHandle))
            if (!Id(body).IsErased) throw new DomainException("DOCUMENTATION_REFRESH_FAILED", "An erased body remains resident.", false, new { handle = body });
        foreach (var (solid, documenting) in snapshot.Documenting)
        {
            var id = Id(solid);
            foreach (var handle in documenting)
            {
                var view = Id(handle);
                if (view.IsNull || view.IsErased)
                    throw new DomainException("DOCUMENTATION_REFRESH_FAILED", "An object documenting an edited solid was lost.", false, new { solid, documentation = handle });
                if (!erased.Contains(solid) && (id.IsErased || !((Solid3d)tr.GetObject(id, OpenMode.ForRead)).GetPersistentReactorIds().Contains(view)))
                    throw new DomainException("DOCUMENTATION_REFRESH_FAILED", "An edited solid lost the link to its documentation.", false, new { solid, documentation = handle });
            }
        }
        foreach (var added in additions)
            if (Id(added) is var created && (created.IsNull || created.IsErased))
                throw new DomainException("DOCUMENTATION_REFRESH_FAILED", "A body the edit created is not resident.", false, new { handle = added });
    }
}
