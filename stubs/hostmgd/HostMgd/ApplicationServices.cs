// Stands in for nanoCAD's managed API (HostMgd.ApplicationServices): nanoCAD is not on these machines.
// The application with its open drawings, their events and the system variables.
using System.Collections;
using HostMgd.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace HostMgd.ApplicationServices;

public class DocumentCollectionEventArgs : EventArgs
{
    public DocumentCollectionEventArgs(Document document) { Document = document; }
    public Document Document { get; }
}

public class SystemVariableChangedEventArgs : EventArgs
{
    public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
    public string Name { get; }
    public bool Changed { get; }
}

public class CommandEventArgs : EventArgs
{
    public CommandEventArgs(string name) { GlobalCommandName = name; }
    public string GlobalCommandName { get; }
}

public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
public delegate void CommandEventHandler(object sender, CommandEventArgs e);

/// <summary>The host's main window: whether it can take work now.</summary>
public sealed class Window
{
    public bool Visible { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// In this stub the handle is always 1, whereas the host gives the handle of its real main
    /// window.
    /// </summary>
    public IntPtr Handle { get; } = new(1);
}

public static class Application
{
    static readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SCREENSIZE"] = new Point2d(1280, 720),
        ["DBMOD"] = (short)0,
        ["CMDACTIVE"] = 0,
        ["PICKFIRST"] = (short)1,
    };
    public static DocumentCollection DocumentManager { get; } = new();
    public static Window MainWindow { get; } = new();
    public static event SystemVariableChangedEventHandler? SystemVariableChanged;
    /// <summary>Raised whenever the host's main loop has nothing else to do.</summary>
    public static event EventHandler? Idle;
    public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

    /// <summary>CVPORT is 2 in Model space and 1 on a sheet, as for a drawing without other viewports.</summary>
    public static object GetSystemVariable(string name) => name.ToUpperInvariant() switch
    {
        "CVPORT" => (short)(DocumentManager.MdiActiveDocument?.Database.TileMode == false ? 1 : 2),
        "TILEMODE" => (short)(DocumentManager.MdiActiveDocument?.Database.TileMode == false ? 0 : 1),
        "INSUNITS" => (short)(DocumentManager.MdiActiveDocument?.Database.Insunits ?? UnitsValue.Millimeters),
        "CLAYER" => (DocumentManager.MdiActiveDocument?.Database.Clayer.GetObject(OpenMode.ForRead) as LayerTableRecord)?.Name ?? "0",
        var key => Variables.TryGetValue(key, out var value) ? value : throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidInput, $"Unknown variable {name}.")
    };
    /// <summary>
    /// This stub accepts and stores any name and value, unlike nanoCAD, which throws for an unknown
    /// or read-only variable.
    /// </summary>
    public static void SetSystemVariable(string name, object value)
    {
        bool changed = !Variables.TryGetValue(name, out var old) || !Equals(old, value);
        Variables[name] = value;
        RaiseSystemVariableChanged(name, changed);
    }
    internal static void RaiseSystemVariableChanged(string name, bool changed) => SystemVariableChanged?.Invoke(null!, new SystemVariableChangedEventArgs(name.ToUpperInvariant(), changed));
}

public sealed class DocumentCollection : IEnumerable
{
    readonly List<Document> _documents = new();
    Document? _active;
    public event DocumentCollectionEventHandler? DocumentCreated;
    public event DocumentCollectionEventHandler? DocumentToBeDestroyed;
    public event DocumentCollectionEventHandler? DocumentActivated;
    public int Count => _documents.Count;
    public IEnumerator GetEnumerator() => _documents.ToList().GetEnumerator();
    public Document? MdiActiveDocument
    {
        get => _active;
        set
        {
            if (value is not null && !_documents.Contains(value)) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidInput, "Not an open document.");
            if (ReferenceEquals(_active, value)) return;
            _active = value;
            HostApplicationServices.WorkingDatabase = value?.Database;
            if (value is not null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
        }
    }
    /// <summary>Opens a drawing under the given path: a new drawing in millimetres with Model space active.</summary>
    public Document Open(string path, bool readOnly = false)
    {
        // This stub reads nothing from the file at the path, unlike nanoCAD, which loads the
        // drawing; here the path only becomes the document's name.
        var document = new Document(new Database(true, false), Path.GetFullPath(path), true, readOnly);
        _documents.Add(document);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
        MdiActiveDocument = document;
        return document;
    }
    /// <summary>A new unnamed drawing.</summary>
    public Document Add(string? template)
    {
        var document = new Document(new Database(true, false), $"Drawing{_documents.Count + 1}.dwg", false, false);
        _documents.Add(document);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
        MdiActiveDocument = document;
        return document;
    }
    /// <summary>Closes a drawing; the next open one becomes active.</summary>
    public void Close(Document document)
    {
        if (!_documents.Contains(document)) return;
        DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
        _documents.Remove(document);
        if (ReferenceEquals(_active, document)) { _active = null; MdiActiveDocument = _documents.LastOrDefault(); if (_active is null) HostApplicationServices.WorkingDatabase = null; }
        document.Database.Dispose();
    }
}

/// <summary>
/// Taking this lock does nothing in this stub, unlike nanoCAD, where LockDocument locks the drawing
/// until the lock is disposed.
/// </summary>
public sealed class DocumentLock : IDisposable { public void Dispose() { } }

public sealed class Document
{
    internal Document(Database database, string name, bool named, bool readOnly)
    {
        Database = database; Name = name; IsNamedDrawing = named; IsReadOnly = readOnly; database.Filename = named ? name : "";
        Editor = new Editor(this);
    }
    public Database Database { get; }
    public string Name { get; }
    public bool IsNamedDrawing { get; }
    public bool IsReadOnly { get; }
    public Editor Editor { get; }
    /// <summary>The name of the command running in this drawing, empty when none runs.</summary>
    public string CommandInProgress { get; private set; } = "";
    public event CommandEventHandler? CommandWillStart;
    public event CommandEventHandler? CommandEnded;
    public event CommandEventHandler? CommandCancelled;
    public event CommandEventHandler? CommandFailed;
    public event EventHandler? ImpliedSelectionChanged;
    public DocumentLock LockDocument() => new();
    internal void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
    /// <summary>Runs a host command: raises CommandWillStart, runs the body, then Ended, Cancelled or Failed.</summary>
    public void RunCommand(string name, Action body)
    {
        CommandInProgress = name;
        CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        try { body(); }
        catch (OperationCanceledException) { CommandInProgress = ""; CommandCancelled?.Invoke(this, new CommandEventArgs(name)); throw; }
        catch { CommandInProgress = ""; CommandFailed?.Invoke(this, new CommandEventArgs(name)); throw; }
        CommandInProgress = "";
        CommandEnded?.Invoke(this, new CommandEventArgs(name));
    }
}
