/*
 * Tracks edits and selection changes for one open document by subscribing to its database and
 * document events and advancing a DocumentVersion. Each handler first reports the event to
 * PointCloudReadScope, then advances the document revision, except that selection changes
 * advance only the selection revision. Dispose removes the same handlers; until it runs, the
 * document's events keep a reference to this object and keep bumping its revisions.
 */
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using System;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal sealed class DocumentState : IDisposable
{
    /// <summary>
    /// Id is a new GUID for each instance, so a state rebuilt for the same document gets a
    /// different identity.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("D");
    private readonly DocumentVersion _version;
    public Document Document { get; }
    public string Revision => _version.Revision;
    public string SelectionRevision => _version.SelectionRevision;

    public DocumentState(Document document, ContextEpoch context)
    {
        Document = document;
        _version = new DocumentVersion(context);
        Database db = document.Database;
        db.ObjectAppended += Appended;
        db.ObjectModified += Modified;
        db.ObjectErased += Erased;
        db.ObjectUnappended += Unappended;
        db.ObjectReappended += Reappended;
        document.ImpliedSelectionChanged += SelectionChanged;
        document.CommandEnded += CommandFinished;
        document.CommandCancelled += CommandFinished;
        document.CommandFailed += CommandFinished;
    }

    private void Appended(object sender, ObjectEventArgs args) { PointCloudReadScope.Other(this, "ObjectAppended", args, null); _version.Changed(); }
    private void Unappended(object sender, ObjectEventArgs args) { PointCloudReadScope.Other(this, "ObjectUnappended", args, null); _version.Changed(); }
    private void Reappended(object sender, ObjectEventArgs args) { PointCloudReadScope.Other(this, "ObjectReappended", args, null); _version.Changed(); }
    /// <summary>
    /// A modification advances the revision only when PointCloudReadScope.Modified returns
    /// false; RecordDeferredPointCloudChange lets the revision be advanced later instead.
    /// </summary>
    private void Modified(object sender, ObjectEventArgs args) { if (!PointCloudReadScope.Modified(this, args)) _version.Changed(); }
    private void Erased(object sender, ObjectErasedEventArgs args) { PointCloudReadScope.Other(this, "ObjectErased", null, null); _version.Changed(); }
    private void SelectionChanged(object sender, EventArgs args) { PointCloudReadScope.Other(this, "SelectionChanged", null, null); _version.SelectionChanged(); }
    /// <summary>
    /// Ended, cancelled and failed commands share this handler, so every command completion
    /// advances the revision whatever its outcome.
    /// </summary>
    private void CommandFinished(object sender, CommandEventArgs args) { PointCloudReadScope.Other(this, "CommandFinished", null, args.GlobalCommandName); _version.Changed(); }
    internal void RecordDeferredPointCloudChange() => _version.Changed();

    public void Dispose()
    {
        Database db = Document.Database;
        db.ObjectAppended -= Appended;
        db.ObjectModified -= Modified;
        db.ObjectErased -= Erased;
        db.ObjectUnappended -= Unappended;
        db.ObjectReappended -= Reappended;
        Document.ImpliedSelectionChanged -= SelectionChanged;
        Document.CommandEnded -= CommandFinished;
        Document.CommandCancelled -= CommandFinished;
        Document.CommandFailed -= CommandFinished;
    }
}
