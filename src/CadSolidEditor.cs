using Multicad;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Checks that direct solid edits take only plain native bodies and leave finite, non-empty geometry.</summary>
internal static class CadSolidEditor
{
    /// <summary>A non-empty body with finite positive volume and finite extents.</summary>
    public static void CheckGeometry(Solid3d body, Action cancel)
    {
        cancel();
        if (body.IsNull) throw new DomainException("EMPTY_SOLID_RESULT", "The solid is empty.");
        var volume = body.MassProperties.Volume; var box = body.GeometricExtents;
        if (!double.IsFinite(volume) || volume <= 0 || new[] { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z, box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z }.Any(v => !double.IsFinite(v)))
            throw new DomainException("INVALID_GEOMETRY", "The solid has no finite positive volume or extents.");
    }

    /// <summary>
    /// A body a direct edit may take: exactly a native Solid3d, non-empty, with its history flags off.
    /// Returns whether the drawing keeps more for it than its shape: a model history (a MultiCAD body).
    /// </summary>
    public static bool CheckSource(Solid3d body, Database db, Action cancel)
    {
        cancel();
        if (body.GetType() != typeof(Solid3d)) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Only native Solid3d bodies take direct edits.");
        if (body.RecordHistory || body.ShowHistory) throw new DomainException("UNSUPPORTED_SOLID_HISTORY", "Direct edits of solids with native history flags are not supported.");
        CheckGeometry(body, cancel);
        var document = Multicad.DatabaseServices.McDocument.ActiveDocument;
        return document is not null && McObjectId.FromHandle(body.Handle.Value, document.ID).GetObjectOfType<Multicad.Mc3D.Mc3dSolid>() is not null;
    }
}
