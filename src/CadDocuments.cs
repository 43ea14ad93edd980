/*
 * Lists each open drawing in the host document manager with the registry's id and revision, its
 * file name, a path only for named drawings, and active and read-only flags, checking for
 * cancellation once per drawing; the read context describes the active document.
 */
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>get_documents: every open drawing, the active one marked.</summary>
internal sealed class CadDocuments
{
    readonly string _instance;
    readonly DocumentRegistry _documents;
    public CadDocuments(string instance, DocumentRegistry documents) { _instance = instance; _documents = documents; }

    public Result List(Request request, CancellationToken cancellation)
    {
        var active = Application.DocumentManager.MdiActiveDocument;
        var items = new List<object>();
        foreach (Document document in Application.DocumentManager)
        {
            cancellation.ThrowIfCancellationRequested();
            var state = _documents.Get(document);
            items.Add(new { document_id = state.Id, name = Path.GetFileName(document.Name), path = document.IsNamedDrawing ? document.Name : null, is_active = ReferenceEquals(document, active), is_read_only = document.IsReadOnly, revision = state.Revision });
        }
        // With no active document the context is null; otherwise its id and revision come from the
        // registry, with a round-trip UTC timestamp.
        var context = active is null ? null : new ReadContext(_instance, _documents.Get(active).Id, _documents.Get(active).Revision, DateTime.UtcNow.ToString("O"));
        return Result.Ok(request.requestId, new { documents = items }, context, []);
    }
}
