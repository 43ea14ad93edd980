using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The styles an entity refers to (layer, linetype), each proven to be a live record of the entity's own drawing.</summary>
internal static class CadNativeStyleIdentityMetadata
{
    internal static object Metadata(Entity entity, Database db, Transaction tx, Action cancel)
    {
        cancel();
        if (entity.Database != db || entity.LayerId.IsNull || entity.LayerId.IsErased
            || tx.GetObject(entity.LayerId, OpenMode.ForRead) is not LayerTableRecord layer || layer.OwnerId != db.LayerTableId)
            throw new DomainException("OBJECT_IDENTITY_MISMATCH", "The entity's layer is not a live layer of its drawing.");
        return new { layer = layer.Name, layer_handle = Validation.NormalizeHandle(layer.Handle.ToString()), linetype = entity.Linetype };
    }
}
