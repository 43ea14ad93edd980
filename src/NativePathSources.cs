using Multicad;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>
/// Entries of a part's contents that are not history items but the path curves of sweeps or path
/// lofts of the same contents.
/// </summary>
internal static class NativePathSources
{
    /// <summary>Details: verified bindings by entry id. Failures: reasons by entry id, for path sources and for consumers whose path binding is broken.</summary>
    internal sealed record Inspection(Dictionary<string, object> Details, Dictionary<string, string> Failures);

    /// <summary>The ids of the verified path sources.</summary>
    internal static HashSet<string> Read(IEnumerable<McObjectId> contents, Action cancel) =>
        Inspect(contents, cancel).Details.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A consumer whose path is empty or holds a null binding fails. A path entry is verified when it
    /// stands for a drawing entity; one without a drawing entity fails.
    /// </summary>
    internal static Inspection Inspect(IEnumerable<McObjectId> contents, Action cancel)
    {
        var list = contents.ToList();
        var details = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var failures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var consumers = new Dictionary<McObjectId, List<string>>();
        foreach (var id in list)
        {
            cancel?.Invoke();
            var path = id.GetObjectOfType<ExtrudeAlongPathFeature>()?.GetPath()
                ?? (id.GetObjectOfType<LoftFeature>() is { LoftType: LoftType.Path } loft ? loft.Path is { } bound ? [bound] : [] : null);
            if (path is null) continue;
            if (path.Count == 0 || path.Any(p => p is null || p.IsNull)) { failures[id.ToString()] = "native_path_binding_unavailable"; continue; }
            foreach (var p in path)
                (consumers.TryGetValue(p.ID, out var users) ? users : consumers[p.ID] = new()).Add(id.ToString());
        }
        foreach (var id in list)
        {
            cancel?.Invoke();
            if (id.GetObject() is HistoryItem || !consumers.TryGetValue(id, out var users)) continue;
            if (id.Handle == 0) failures[id.ToString()] = "native_path_source_has_no_drawing_entity";
            else details[id.ToString()] = new { kind = "path_source", id = id.ToString(), handle = id.Handle.ToString("X"), consumer_ids = users.ToArray(), verification = "current_native_identity_and_path_consumer" };
        }
        return new(details, failures);
    }
}
