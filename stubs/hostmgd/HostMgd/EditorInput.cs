// Stands in for nanoCAD's managed API (HostMgd.EditorInput): nanoCAD is not on these machines.
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace HostMgd.EditorInput;

public enum PromptStatus { None = 5000, OK = 5100, Error = -5001, Cancel = -5002, Keyword = -5005 }

public sealed class SelectionSet
{
    readonly ObjectId[] _ids;
    internal SelectionSet(ObjectId[] ids) { _ids = ids; }
    public int Count => _ids.Length;
    public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
}

public sealed class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value) { Status = status; Value = value!; }
    public PromptStatus Status { get; }
    public SelectionSet Value { get; }
}

public sealed class Editor
{
    readonly Document _document;
    ObjectId[] _implied = Array.Empty<ObjectId>();
    internal Editor(Document document) { _document = document; }
    public Document Document => _document;
    /// <summary>The pickfirst selection; an empty one answers Error, as the host does.</summary>
    public PromptSelectionResult SelectImplied()
    {
        var live = _implied.Where(id => id.IsValid && !id.IsErased).ToArray();
        return live.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(live));
    }
    public void SetImpliedSelection(ObjectId[] ids) { _implied = (ObjectId[])ids.Clone(); _document.RaiseImpliedSelectionChanged(); }
    /// <summary>The current view of the active space, as a new record that is in no database; each space keeps its own.</summary>
    public ViewTableRecord GetCurrentView() => (ViewTableRecord)CurrentView.Clone();
    public void SetCurrentView(ViewTableRecord view) { CurrentView = (ViewTableRecord)view.Clone(); }
    readonly Dictionary<ObjectId, ViewTableRecord> _views = new();
    ViewTableRecord CurrentView
    {
        get => _views.TryGetValue(_document.Database.CurrentSpaceId, out var view) ? view : new() { Height = 297, Width = 528, CenterPoint = new Point2d(0, 0) };
        set => _views[_document.Database.CurrentSpaceId] = value;
    }
    public ObjectId CurrentViewportObjectId => ObjectId.Null;
    /// <summary>Writes to the command line, which for the stand-in host is its console.</summary>
    public void WriteMessage(string message) => Console.Out.Write(message);
    public void Regen() { }
}
