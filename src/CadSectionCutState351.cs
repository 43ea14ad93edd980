using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>A section's cut as observed, with a token over its whole state for cut edits to check against.</summary>
internal static class CadSectionCutState351
{
    internal static void Require([DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }
    internal static bool Same(JsonElement a, JsonElement b) => ModelParameterSnapshot.Equivalent(a, b);

    /// <summary>The cut of a resident section; a reason instead when it has no live entity in this drawing.</summary>
    internal static (SectionCutRead351? Cut, string? Reason) Describe(Section section, DocumentState state, Transaction tx, string instance, Action cancel)
    {
        var handle = section.ID.Handle;
        if (handle == 0 || !state.Document.Database.TryGetObjectId(new Handle(handle), out var id)) return (null, "section_has_no_resident_entity");
        if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not Entity entity) return (null, "section_entity_erased");
        var data = Wire.Element(SectionViewState.Read(section, cancel));
        var text = Validation.NormalizeHandle(entity.Handle.ToString());
        var token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { handle = text, owner = entity.OwnerId.Handle.ToString(), data }, Wire.Json)));
        return (new SectionCutRead351(new EntityRef(instance, state.Id, text), section.ID.ToString(), token, data.GetProperty("state").GetString()!,
            section.Vertices.Select(SectionViewState.Coordinates).ToArray(), SectionViewState.Coordinates(section.ViewingDirection),
            SectionViewState.Coordinates(section.VerticalDirection)), null);
    }
}
