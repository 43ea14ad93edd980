using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One page of a stored snapshot.</summary>
internal sealed record SnapshotPage<T>(T[] items, int total_count, int returned_count, bool complete, string? next_cursor);

/// <summary>
/// Keeps whole snapshots between requests and hands them out a page at a time. A cursor names its
/// snapshot, its offset and the key of the last item returned; it resumes only for the same
/// document, revision, scope and filters.
/// </summary>
internal sealed class SnapshotPages<T>
{
    sealed record Stored(string Document, string Revision, string? Scope, string Filter, T[] Items);
    readonly Func<T, string> _key;
    readonly Dictionary<string, Stored> _stored = new();
    public SnapshotPages(Func<T, string> key) { _key = key; }

    public SnapshotPage<T> First(string document, string revision, string? scope, string filter, T[] items, int pageSize)
    {
        var id = Guid.NewGuid().ToString("N");
        _stored[id] = new Stored(document, revision, scope, filter, items);
        return Take(id, 0, pageSize);
    }

    public SnapshotPage<T> Next(string cursor, string document, string revision, string? scope, string filter, int pageSize)
    {
        var parts = cursor.Split(':', 3);
        if (parts.Length != 3 || !_stored.TryGetValue(parts[0], out var stored) || !int.TryParse(parts[1], out var offset) || offset < 1 || offset > stored.Items.Length
            || _key(stored.Items[offset - 1]) != parts[2] || stored.Document != document || stored.Scope != scope || stored.Filter != filter)
            throw new DomainException("INVALID_CURSOR", "The cursor does not continue a snapshot of this request.");
        if (stored.Revision != revision) { _stored.Remove(parts[0]); throw new DomainException("STALE_DOCUMENT", "The document changed since the first page; start again without a cursor.", true); }
        return Take(parts[0], offset, pageSize);
    }

    SnapshotPage<T> Take(string id, int offset, int pageSize)
    {
        var items = _stored[id].Items;
        var page = items.Skip(offset).Take(pageSize).ToArray();
        var end = offset + page.Length;
        if (end >= items.Length) _stored.Remove(id);
        return new SnapshotPage<T>(page, items.Length, page.Length, end >= items.Length, end >= items.Length ? null : $"{id}:{end}:{_key(items[end - 1])}");
    }
}
