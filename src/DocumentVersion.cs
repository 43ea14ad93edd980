namespace NanoCADBridge;

/// <summary>
/// The revision of one document and of its selection. Each is the shared context epoch joined with
/// its own counter, so a context change advances both.
/// </summary>
internal sealed class DocumentVersion
{
    readonly ContextEpoch _context;
    long _changes, _selection;
    public DocumentVersion(ContextEpoch context) { _context = context; }
    public string Revision => $"{_context.Value}.{Interlocked.Read(ref _changes)}";
    public string SelectionRevision => $"{_context.Value}.{Interlocked.Read(ref _selection)}";
    public void Changed() => Interlocked.Increment(ref _changes);
    public void SelectionChanged() => Interlocked.Increment(ref _selection);
}
