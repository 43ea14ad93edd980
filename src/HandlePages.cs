using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Pages over a snapshot of handles taken at the first request; items are made from handles only
/// as a page needs them, and a factory result of null (a filtered-out handle) is skipped. A page
/// ends when it is full, when the snapshot ends, or when stop answers true; the cursor then names
/// the snapshot and the next handle to read, and resumes only for the same document, revision,
/// selection scope and filters.
/// </summary>
internal sealed class HandlePages<T> where T : class
{
    internal sealed record Page(T[] items, int total_count, int returned_count, bool complete, string? next_cursor, string? selection_revision);
    sealed record Stored(string Document, string Revision, string? Scope, string Filter, ulong[] Handles);
    readonly Dictionary<string, Stored> _stored = new();
    readonly int _capacity;
    /// <summary>capacity: how many unfinished snapshots are kept; the oldest goes first. Null keeps 16.</summary>
    public HandlePages(int? capacity) { _capacity = capacity ?? 16; }

    public Page First(string document, string revision, string? scope, string filter, IEnumerable<ulong> handles, int pageSize, Func<ulong, T> factory, Func<bool> stop)
    {
        var stored = new Stored(document, revision, scope, filter, handles.ToArray());
        var id = Guid.NewGuid().ToString("N");
        if (_stored.Count >= _capacity) _stored.Remove(_stored.Keys.First());
        _stored[id] = stored;
        return Take(id, stored, 0, pageSize, factory, stop);
    }

    public Page Next(string cursor, string document, string revision, string? scope, string filter, int pageSize, Func<ulong, T> factory, Func<bool> stop)
    {
        var parts = cursor.Split(':');
        if (parts.Length != 2 || !_stored.TryGetValue(parts[0], out var stored) || !int.TryParse(parts[1], out var offset) || offset < 0 || offset > stored.Handles.Length
            || stored.Document != document || stored.Scope != scope || stored.Filter != filter)
            throw new DomainException("INVALID_CURSOR", "The cursor does not continue a snapshot of this request.");
        if (stored.Revision != revision) { _stored.Remove(parts[0]); throw new DomainException("STALE_DOCUMENT", "The document changed since the first page; start again without a cursor.", true); }
        return Take(parts[0], stored, offset, pageSize, factory, stop);
    }

    Page Take(string id, Stored stored, int offset, int pageSize, Func<ulong, T> factory, Func<bool> stop)
    {
        var items = new List<T>();
        var next = offset;
        while (next < stored.Handles.Length && items.Count < pageSize)
        {
            if (factory(stored.Handles[next++]) is { } item) items.Add(item);
            if (stop()) break;
        }
        var complete = next >= stored.Handles.Length;
        if (complete) _stored.Remove(id);
        return new Page(items.ToArray(), stored.Handles.Length, items.Count, complete, complete ? null : $"{id}:{next}", stored.Scope);
    }
}
