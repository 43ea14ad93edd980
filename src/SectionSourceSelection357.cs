using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The bodies a section processes: those it was given, or every top-level Model body with a native identity.</summary>
internal static class SectionSourceSelection357
{
    /// <summary>The processing inventory in order: the configured selection, else Model Space bodies in block order.</summary>
    internal static List<McObjectId> Processed(Section section, Database db, Transaction tx, Action cancel)
    {
        if (section.GetSourceObjects() is { } selected) return selected;
        var context = section.DbEntity.DocumentID.IsNull ? Multicad.DatabaseServices.McDocument.ActiveDocument?.ID ?? McObjectId.Null : section.DbEntity.DocumentID;
        var model = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var result = new List<McObjectId>();
        foreach (ObjectId id in (BlockTableRecord)tx.GetObject(model, OpenMode.ForRead))
        {
            cancel();
            if (id.IsErased || !id.ObjectClass.DxfName.Equals("3DSOLID", StringComparison.OrdinalIgnoreCase)) continue;
            var body = McObjectId.FromHandle(id.Handle.Value, context);
            if (!body.IsNull && typeof(Mc3dSolid).IsAssignableFrom(body.QueryObjectType())) result.Add(body);
        }
        return result;
    }

    internal static SectionSourceSelectionRead357 Read(Section section, DocumentState state, Transaction tx, Action cancel)
    {
        var selected = section.GetSourceObjects();
        var processed = Processed(section, state.Document.Database, tx, cancel);
        return new(section.ID.ToString(), selected is null ? "all_model_bodies" : "selected_bodies", selected?.Select(id => id.ToString()).ToArray(),
            processed.Select(id => id.ToString()).ToArray(), processed.Select(id => id.Handle == 0 ? null : new Handle(id.Handle).ToString()).ToArray());
    }
}
