using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Guards edits of model history: which drawing entity stands for a model body now.</summary>
internal static class ModelHistoryEditGuard
{
    /// <summary>The live entity that currently represents the body; a body without one cannot be edited.</summary>
    public static ObjectId CurrentRepresentation(Mc3dSolid body, DocumentState state, Transaction tx, Action cancel)
    {
        cancel();
        if (body.ID.Handle == 0 || !state.Document.Database.TryGetObjectId(new Handle(body.ID.Handle), out var id) || id.IsErased || id.IsEffectivelyErased
            || tx.GetObject(id, OpenMode.ForRead) is not Solid3d)
            throw new DomainException("MODEL_STATE_UNAVAILABLE", "The native model has no current drawing representation.", false, new { model_id = body.ID.ToString() });
        return id;
    }
}
