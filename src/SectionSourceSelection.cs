using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The bodies a section processes: those it was given, or every top-level Model body with a native identity.</summary>
internal static class SectionSourceSelection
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

    /// <summary>What a fresh section was configured with: its sources, and the settings of the other sections before.</summary>
    internal sealed record Plan(McObjectId Section, McObjectId[] Sources, JsonElement Before);

    /// <summary>Makes a fresh section of this sheet process exactly the requested bodies.</summary>
    internal static Plan Configure(Section section, McDocument sheet, McObjectId[] sources, JsonElement before, DocumentState state, Action cancel)
    {
        cancel();
        SectionViewState.Need(section.DbEntity.DocumentID == sheet.ID && sources.Length > 0 && section.SetSourceObjects(sources.ToList()),
            "The section rejected its source selection.", "MODEL_UPDATE_FAILED");
        return new(section.ID, sources.ToArray(), before.Clone());
    }

    /// <summary>The section still processes exactly the planned bodies and its view shows exactly them.</summary>
    internal static void Verify(Plan plan, Section section, DrawingView view, DocumentState state, Action cancel)
    {
        cancel();
        var want = plan.Sources.ToHashSet();
        SectionViewState.Need(section.ID == plan.Section && section.GetSourceObjects() is { } chosen && chosen.Count == want.Count && want.SetEquals(chosen)
            && view.GetTop3dEntitiesInView() is { } shown && shown.Count == want.Count && want.SetEquals(shown),
            "Section or view sources differ from the configured selection.", "MODEL_UPDATE_FAILED");
    }

    /// <summary>The settings of every other section are unchanged and the new section has exactly one entry.</summary>
    internal static void Retained(JsonElement before, JsonElement after, string handle, Action cancel)
    {
        cancel();
        var others = after.EnumerateArray().Where(e => e.GetProperty("handle").GetString() != handle).ToArray();
        SectionViewState.Need(others.Length == after.GetArrayLength() - 1 && SectionViewState.Same(before, Wire.Element(others)),
            "Existing section source settings changed.", "MODEL_UPDATE_FAILED");
    }

    /// <summary>
    /// What a fresh planar section supports: a straight two-point cut, perpendicular non-zero viewing and
    /// vertical directions, at least one source, and existing sections whose selections are still Model bodies.
    /// </summary>
    internal static void RequireSupportedScope(CreateSectionViewEdit spec, JsonElement snapshot, Action cancel)
    {
        cancel();
        var (a, b) = (spec.ViewingDirection, spec.VerticalDirection);
        double Length(NanoCAD.Contracts.Point3 p) => Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z);
        SectionViewState.Need(spec.SourceHandles.Length > 0 && spec.SectionLine.Length == 2 && Length(a) > 1e-9 && Length(b) > 1e-9
            && Math.Abs(a.X * b.X + a.Y * b.Y + a.Z * b.Z) <= 1e-9 * Length(a) * Length(b),
            "A planar section needs sources, a two-point cut line and perpendicular viewing and vertical directions.", "INVALID_ARGUMENT");
        var bodies = snapshot.GetProperty("common").GetProperty("bodies").EnumerateArray()
            .Select(body => body.GetProperty("projection_id").GetString()).ToHashSet();
        SectionViewState.Need(snapshot.GetProperty("section_settings").EnumerateArray().All(item => item.GetProperty("selected_source_ids") is var chosen
                && (chosen.ValueKind == JsonValueKind.Null || chosen.EnumerateArray().All(id => bodies.Contains(id.GetString())))),
            "An existing section selects bodies that are no longer Model solids.", "MODEL_STATE_UNAVAILABLE");
    }

    internal static SectionSourceSelectionRead Read(Section section, DocumentState state, Transaction tx, Action cancel)
    {
        var selected = section.GetSourceObjects();
        var processed = Processed(section, state.Document.Database, tx, cancel);
        return new(section.ID.ToString(), selected is null ? "all_model_bodies" : "selected_bodies", selected?.Select(id => id.ToString()).ToArray(),
            processed.Select(id => id.ToString()).ToArray(), processed.Select(id => id.Handle == 0 ? null : new Handle(id.Handle).ToString()).ToArray());
    }
}
