using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Source curves of solid and surface creations: live top-level entities of the target space, of the kind asked for.</summary>
internal static class CurveSources
{
    public static T Open<T>(string handle, Database db, Transaction tr, ObjectId space, Func<T, bool> fits, string need) where T : Entity
    {
        var id = CadStructureWriter.Find(db, handle);
        if (tr.GetObject(id, OpenMode.ForRead) is not T entity || entity.OwnerId != space)
            throw new DomainException("OUT_OF_SCOPE", "Sources must be top-level entities of the target space.", false, new { handle });
        if (!fits(entity)) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", need, false, new { handle, type = entity.GetType().Name });
        return entity;
    }

    public static bool ClosedPlanar(Curve curve) => curve.IsPlanar && (curve is Polyline p ? p.Closed : curve.Closed);
}
