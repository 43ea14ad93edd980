/*
 * Maps each open Document to a DocumentState, created by Get and disposed when the host destroys
 * that drawing. The constructor subscribes to host events and registers drawings already open, and
 * Dispose unsubscribes and disposes every remaining state. Activations and changed system
 * variables are reported to PointCloudReadScope, then advance the ContextEpoch shared by all
 * states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;
using HostMgd.ApplicationServices;

namespace NanoCADBridge;

sealed class DocumentRegistry : IDisposable
{
    readonly Dictionary<Document, DocumentState> _open = new();
    readonly ContextEpoch _context = new();

    public DocumentRegistry()
    {
        DocumentCollection collection = Application.DocumentManager;
        collection.DocumentCreated += Created;
        collection.DocumentToBeDestroyed += Closing;
        collection.DocumentActivated += ContextChanged;
        Application.SystemVariableChanged += SystemVariableChanged;
        // Without this pass, drawings opened before the registry existed would only be registered
        // by a later Get call.
        foreach (Document document in collection) Get(document);   // already-open documents
    }

    public DocumentState Get(Document document)
    {
        // A registered document returns its existing state, so Created and the constructor loop
        // never add duplicates.
        if (!_open.TryGetValue(document, out DocumentState? state))
        {
            state = new DocumentState(document, _context);
            _open.Add(document, state);
        }
        return state;
    }

    public bool IsOpen(string id) => _open.Values.Any(s => s.Id == id);

    void Created(object? sender, DocumentCollectionEventArgs args) => Get(args.Document);

    void ContextChanged(object? sender, DocumentCollectionEventArgs args)
    {
        // Activating a drawing that was never registered is still reported, as
        // unregistered_document, but is not registered here.
        PointCloudReadScope.ContextChanged("DocumentActivated",
            _open.TryGetValue(args.Document, out DocumentState? state) ? state.Id : "unregistered_document");
        _context.Advance();
    }

    void SystemVariableChanged(object? sender, SystemVariableChangedEventArgs args)
    {
        if (args.Changed)
        {
            PointCloudReadScope.ContextChanged("SystemVariableChanged", args.Name);
            _context.Advance();
        }
    }

    void Closing(object? sender, DocumentCollectionEventArgs args)
    {
        if (_open.Remove(args.Document, out DocumentState? state)) state.Dispose();
    }

    public void Dispose()
    {
        DocumentCollection collection = Application.DocumentManager;
        collection.DocumentCreated -= Created;
        collection.DocumentToBeDestroyed -= Closing;
        collection.DocumentActivated -= ContextChanged;
        Application.SystemVariableChanged -= SystemVariableChanged;
        // Handlers are removed first, so Closing can no longer remove entries while this loop
        // walks _open.
        foreach (DocumentState state in _open.Values) state.Dispose();
        _open.Clear();
    }
}
