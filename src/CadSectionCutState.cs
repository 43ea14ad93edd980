/*
 * Reads a native Section's cut and plans and checks edits to it. Describe hashes the section
 * entity's handle, its owner's handle and the read section state into a token that a client sends
 * back with an edit. Prepare captures the whole drawing and finds the section by its mc_id. On
 * admission it also requires that the token is still current and that the section's views are
 * healthy. A writer calls Prepare for admission, edits the section, prepares again without
 * admission, and passes both plans to Verify, which accepts only a change of the section's
 * vertices.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>A section's cut as observed, with a token over its whole state for cut edits to check against.</summary>
internal static class CadSectionCutState
{
    /// <summary>
    /// Throws a DomainException with the given code when ok is false; the attribute lets callers
    /// treat the condition as true afterwards, as Prepare does with section and cut.
    /// </summary>
    internal static void Require([DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
    internal static bool Same(JsonElement a, JsonElement b) => ModelParameterSnapshot.Equivalent(a, b);

    /// <summary>The cut of a resident section; a reason instead when it has no live entity in this drawing.</summary>
    internal static (SectionCutRead? Cut, string? Reason) Describe(Section section, DocumentState state, Transaction tx, string instance, Action cancel)
    {
        var handle = section.ID.Handle;
        // A zero handle, or one the database cannot map, yields a reason instead of an exception,
        // so the caller decides whether it is an error; Prepare turns it into OBJECT_ERASED.
        if (handle == 0 || !state.Document.Database.TryGetObjectId(new Handle(handle), out var id)) return (null, "section_has_no_resident_entity");
        if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not Entity entity) return (null, "section_entity_erased");
        var data = Wire.Element(SectionViewState.Read(section, cancel));
        var text = Validation.NormalizeHandle(entity.Handle.ToString());
        // The token is uppercase hex SHA-256 over the normalized handle, the owner's handle and
        // the read state, so a new owner or any change in the state gives a new token.
        var token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { handle = text, owner = entity.OwnerId.Handle.ToString(), data }, Wire.Json)));
        // The read state must carry a string "state" property, or GetProperty throws.
        return (new SectionCutRead(new EntityRef(instance, state.Id, text), section.ID.ToString(), token, data.GetProperty("state").GetString()!,
            section.Vertices.Select(SectionViewState.Coordinates).ToArray(), SectionViewState.Coordinates(section.ViewingDirection),
            SectionViewState.Coordinates(section.VerticalDirection)), null);
    }

    /// <summary>The section a cut edit targets: its native object and entity, its token and its data.</summary>
    internal sealed record Cut(Section Native, ObjectId Entity, string Token, JsonElement Metadata);
    /// <summary>One reading for a cut edit: the drawing, the section, the views based on it, and the edit.</summary>
    internal sealed record Plan(CadDrawingViewEditState.Snapshot Drawing, Cut Section, CadDrawingViewEditState.View[] Views, SetSectionViewCut Edit);

    /// <summary>Reads the drawing and the section; on admission the edit must be well formed, its token current and the views healthy.</summary>
    internal static Plan Prepare(StructureWriteArguments args, DocumentState state, Transaction tx, Action cancel, bool admission)
    {
        // The list pattern admits exactly one operation, and it must be a cut edit; a cut sent
        // with any other operation is rejected.
        Require(args.Operations is [SetSectionViewCut], "INVALID_OPERATION_ORDER", "A section cut edit is written alone.");
        var edit = (SetSectionViewCut)args.Operations[0];
        var line = edit.SectionLine;
        // A point counts as finite only when X+Y+Z is finite, and each consecutive pair must be
        // more than 1e-9 apart; a single point fails, and so does (0,0,0) followed by (0,0,0).
        Require(line.Length >= 2 && line.All(p => double.IsFinite(p.X + p.Y + p.Z))
            && line.Zip(line.Skip(1)).All(p => Math.Sqrt(Math.Pow(p.First.X - p.Second.X, 2) + Math.Pow(p.First.Y - p.Second.Y, 2) + Math.Pow(p.First.Z - p.Second.Z, 2)) > 1e-9),
            "INVALID_ARGUMENT", "section_line needs at least two distinct finite points.");
        var drawing = CadDrawingViewEditState.Capture(state, tx, cancel);
        // When no row matches, FirstOrDefault returns a default JsonElement whose ValueKind is
        // Undefined, and the next check rejects it.
        var row = drawing.Sections.EnumerateArray().FirstOrDefault(item => item.GetProperty("data").GetProperty("mc_id").GetString() == edit.SectionId);
        Require(row.ValueKind == JsonValueKind.Object, "OBJECT_NOT_FOUND", "section_id names no resident section.");
        // The row's handle is parsed as hex, and the section must resolve both through MultiCAD
        // and through the Teigha database.
        var handle = new Handle((long)Convert.ToUInt64(row.GetProperty("handle").GetString(), 16));
        var section = McObjectId.FromHandle(handle.Value, CadDrawingViewEditState.Context(state).ID).GetObjectOfType<Section>();
        Require(state.Document.Database.TryGetObjectId(handle, out var entity) && section is not null,
            "OBJECT_IDENTITY_MISMATCH", "The section's native object is unavailable.");
        var (cut, reason) = Describe(section, state, tx, args.BridgeId, cancel);
        Require(cut is not null, "OBJECT_ERASED", reason ?? "section_unavailable");
        // The token is compared only on admission; readings taken after the edit are expected to
        // differ and are checked by Verify instead.
        Require(!admission || cut.token == edit.Token, "PRECONDITION_FAILED", "The section changed since its section_cut token was read; refresh get_drawing_views.");
        // The views are those whose native section ID equals this section's, in capture order;
        // Verify compares these IDs as an ordered sequence.
        var views = drawing.Views.Where(view => view.Native.SectionID == section.ID).ToArray();
        Require(!admission || views.All(view => view.Native.Status == Multicad.Constants.McItemStatus.Ok && !view.Native.IsSuppressed),
            "MODEL_STATE_UNAVAILABLE", "The section's views must be healthy and not suppressed.");
        // The metadata is read again here, and Verify compares vertices against it.
        return new(drawing, new(section, entity, cut.token, Wire.Element(SectionViewState.Read(section, cancel))), views, edit);
    }

    /// <summary>Against the admission plan: only the section's cut line changed; its views, the bodies and everything else are as they were.</summary>
    internal static void Verify(Plan plan, Plan inside, Action cancel)
    {
        cancel();
        var (before, after) = (plan.Drawing, inside.Drawing);
        // Context, layouts and entities must be equivalent between the admission plan and the
        // later reading.
        Require(Same(before.Context, after.Context) && Same(before.Layouts, after.Layouts) && Same(before.Entities, after.Entities),
            "DRAWING_VIEW_UPDATE_MISMATCH", "The cut edit changed the drawing context, layouts or entities.");
        // This requires the same native section and entity, the same linked view IDs in the same
        // order and the same total view count. For every earlier view there must also be a later
        // one with an equal ID, entity and metadata.
        Require(inside.Section.Native.ID == plan.Section.Native.ID && inside.Section.Entity == plan.Section.Entity
            && inside.Views.Select(view => view.Id).SequenceEqual(plan.Views.Select(view => view.Id)) && after.Views.Length == before.Views.Length
            && before.Views.All(view => after.Views.Any(item => item.Id == view.Id && item.Entity == view.Entity && Same(item.Metadata, view.Metadata))),
            "DRAWING_VIEW_UPDATE_MISMATCH", "The cut edit changed a view or the section's identity.");
        static JsonElement Bodies(CadDrawingViewEditState.Snapshot s) => Wire.Element(s.Bodies.Select(b => new { b.Id, b.Entity, b.Model, b.Geometry, b.Contents, b.Last, b.Nodes }));
        Require(Same(Bodies(before), Bodies(after)), "DRAWING_VIEW_UPDATE_MISMATCH", "The cut edit changed a Model body.");
        var handle = Validation.NormalizeHandle(plan.Section.Entity.Handle.ToString());
        // Every section other than the edited one, matched by normalized handle, must be
        // unchanged.
        JsonElement Others(CadDrawingViewEditState.Snapshot s) => Wire.Element(s.Sections.EnumerateArray().Where(item => item.GetProperty("handle").GetString() != handle).ToArray());
        var expected = JsonNode.Parse(plan.Section.Metadata.GetRawText())!;
        // The expected state is the admission metadata with only "vertices" replaced by the
        // requested line as [x,y,z] arrays. A line (0,0,0),(10,0,0) expects [[0,0,0],[10,0,0]],
        // and every other field must match its earlier value.
        expected["vertices"] = JsonSerializer.SerializeToNode(plan.Edit.SectionLine.Select(p => new[] { p.X, p.Y, p.Z }), Wire.Json);
        Require(Same(Others(before), Others(after)) && Same(Wire.Element(expected), inside.Section.Metadata),
            "SECTION_UPDATE_FAILED", "The section does not hold the requested cut line, or another section changed.");
    }
}
