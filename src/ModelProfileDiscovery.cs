using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Multicad;
using Multicad.Constants;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Finds the profiles of the drawing's model bodies, and holds what the model history readers share:
/// the MultiCAD document of the request, a body by handle, a member of its history by id, the typed
/// history members of all Model Space bodies, revision-bound paging and content tokens.
/// </summary>
internal static class ModelProfileDiscovery
{
    internal sealed record Discovery(object? Inventory, ModelProfileRead[] Profiles);
    internal sealed record Member<T>(T Item, Mc3dSolid Body, string Handle);
    const int PageSize = 50;

    internal static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();

    /// <summary>The active MultiCAD drawing, which must be the saved, named drawing of the request.</summary>
    internal static McDocument DrawingDocument(DocumentState state)
    {
        var document = McDocument.ActiveDocument;
        if (document is null || !state.Document.IsNamedDrawing || string.IsNullOrWhiteSpace(document.Path)
            || !string.Equals(Path.GetFullPath(document.Path), Path.GetFullPath(state.Document.Name), StringComparison.OrdinalIgnoreCase))
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "MultiCAD active document does not match the requested named DWG.");
        return document;
    }

    /// <summary>The document (drawing or sheet) a body belongs to; it must be of the request's drawing.</summary>
    internal static McDocument OwnerDocument(Mc3dSolid body, DocumentState state)
    {
        var drawing = DrawingDocument(state);
        var owner = body.DbEntity.Document;
        if (owner is null || owner.ID != drawing.ID && !string.Equals(owner.Path, drawing.Path, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("DEPENDENCY_OWNERSHIP_MISMATCH", "The native model belongs to no document of the requested drawing.", false, new { model_id = body.ID.ToString() });
        return owner;
    }

    /// <summary>
    /// The model body a handle names: OBJECT_NOT_FOUND or OBJECT_ERASED for the handle, OUT_OF_SCOPE
    /// for anything but a top-level Model Space entity, UNSUPPORTED_ENTITY_TYPE when it has no MultiCAD
    /// model history.
    /// </summary>
    internal static Mc3dSolid Body(string handle, DocumentState state, Transaction tx)
    {
        var db = state.Document.Database;
        var id = CadStructureWriter.Find(db, handle);
        var model = ((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        if (tx.GetObject(id, OpenMode.ForRead) is not Entity entity || entity.OwnerId != model)
            throw new DomainException("OUT_OF_SCOPE", "Model history inspection requires a top-level Model Space entity.", false, new { handle });
        var bodyId = McObjectId.FromHandle(id.Handle.Value, DrawingDocument(state).ID);
        var body = bodyId.GetObjectOfType<Mc3dSolid>();
        if (body is null) throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Source is not a MultiCAD Mc3dSolid.", false, new { handle });
        if (body.ID != bodyId) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "MultiCAD lookup returned a different object identity.", false, new { handle });
        return body;
    }

    /// <summary>The member of a body's current history with this id: OUT_OF_SCOPE when absent, UNSUPPORTED_ENTITY_TYPE when of another kind.</summary>
    internal static T Find<T>(Mc3dSolid body, string id, Action cancel) where T : class
    {
        var member = ModelInventoryBudget.History(body, cancel).FirstOrDefault(x => x.ToString().Equals(id, StringComparison.OrdinalIgnoreCase));
        if (member.IsNull) throw new DomainException("OUT_OF_SCOPE", "The id is not in the requested body's current history.", false, new { id });
        return member.GetObjectOfType<T>() ?? throw new DomainException("UNSUPPORTED_ENTITY_TYPE", $"The history member is not a {typeof(T).Name}.", false, new { id });
    }

    /// <summary>The ids of every object of type T in the document's drawing.</summary>
    internal static McObjectId[] Ids<T>(McDocument document, Action cancel) where T : class
        => document.GetObjectIds().Where(id => { cancel(); return id.GetObjectOfType<T>() is not null; }).ToArray();

    /// <summary>The history members of type T of every top-level Model Space body, in handle and history order.</summary>
    internal static List<Member<T>> Members<T>(DocumentState state, Transaction tx, Action cancel) where T : class
    {
        var db = state.Document.Database;
        var drawing = DrawingDocument(state);
        var space = (BlockTableRecord)tx.GetObject(((BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        var result = new List<Member<T>>();
        foreach (ObjectId id in space)
        {
            cancel();
            if (id.IsErased || tx.GetObject(id, OpenMode.ForRead) is not Solid3d) continue;
            if (McObjectId.FromHandle(id.Handle.Value, drawing.ID).GetObjectOfType<Mc3dSolid>() is not { } body) continue;
            var handle = Validation.NormalizeHandle(id.Handle.ToString());
            foreach (var member in ModelInventoryBudget.History(body, cancel))
                if (member.GetObjectOfType<T>() is { } item) result.Add(new(item, body, handle));
        }
        return result;
    }

    /// <summary>
    /// One page of a document inventory. The cursor names the document revision and the next offset,
    /// so it resumes only an unchanged document (STALE_DOCUMENT otherwise; INVALID_CURSOR when malformed).
    /// </summary>
    internal static (T[] Items, object Inventory) Page<T>(IReadOnlyList<T> all, string? cursor, DocumentState state, string scope)
    {
        var offset = 0;
        if (cursor is not null)
        {
            var split = cursor.LastIndexOf(':');
            if (split <= 0 || !int.TryParse(cursor[(split + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out offset) || offset > all.Count)
                throw new DomainException("INVALID_CURSOR", "The cursor does not continue this inventory.");
            if (cursor[..split] != state.Revision)
                throw new DomainException("STALE_DOCUMENT", "The document changed since the first page; start again without a cursor.", true);
        }
        var items = all.Skip(offset).Take(PageSize).ToArray();
        var next = offset + items.Length;
        return (items, new { scope, total_count = all.Count, returned_count = items.Length, complete = next >= all.Count, next_cursor = next < all.Count ? $"{state.Revision}:{next}" : null });
    }

    /// <summary>Requested ids resolved against an inventory (OBJECT_NOT_FOUND for one that is not there), appended to a page without repeats.</summary>
    internal static T[] WithRequested<T>(T[] page, IReadOnlyList<T> all, string[]? ids, Func<T, string> key)
    {
        var result = page.ToList();
        foreach (var id in ids ?? [])
        {
            var found = all.FirstOrDefault(x => key(x).Equals(id, StringComparison.OrdinalIgnoreCase))
                ?? throw new DomainException("OBJECT_NOT_FOUND", "A requested id is not in any Model Space body's current history.", false, new { id });
            if (!result.Contains(found)) result.Add(found);
        }
        return result.ToArray();
    }

    /// <summary>The live features of a history built from this profile: extrusions, revolutions and sweeps by their profile, lofts by any section.</summary>
    internal static string[] Consumers(SketchProfile profile, IEnumerable<McObjectId> history) => history.Where(id => id.GetObject() switch
    {
        ExtrudeFeature e => e.ProfileID == profile.ID,
        RevolveFeature r => r.ProfileID == profile.ID,
        ExtrudeAlongPathFeature s => s.ProfileID == profile.ID,
        LoftFeature l => Enumerable.Range(0, l.SectionsCount).Any(i => l.GetSection(i)?.ID == profile.ID),
        _ => false
    } && id.GetObjectOfType<HistoryItem>()!.Status != McItemStatus.Erased).Select(id => id.ToString()).ToArray();

    /// <summary>Uppercase hex SHA-256 of the value's wire JSON.</summary>
    internal static string Token(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json)));

    /// <summary>
    /// Profiles of all Model Space bodies (paged, with include) and the requested ones, each with its
    /// lifecycle state.
    /// </summary>
    internal static Discovery Read(DocumentState state, Transaction tx, Action cancel, bool include, string? cursor, string[]? ids, string[] handles)
    {
        var all = Members<SketchProfile>(state, tx, cancel);
        var (page, inventory) = include ? Page(all, cursor, state, "model_space_body_histories") : ([], null);
        var profiles = WithRequested(page, all, ids, x => x.Item.ID.ToString())
            .Select(x => ModelProfileLifecycleState.Read(x.Item, x.Body, state, tx, cancel)).ToArray();
        return new(inventory, profiles);
    }
}
