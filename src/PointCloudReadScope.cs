using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Records the drawing events that happen while an analyze_point_cloud read is open, so a failed
/// read can report what changed under it. One scope is active at a time, on the bridge thread;
/// the static members are the event hooks DocumentRegistry and DocumentState call for every event,
/// and they record nothing while no scope is open. The reader reports each cloud it read
/// (RecordSource); after the transaction VerifyAfterTransaction checks that the entity still holds
/// the same points and properties and that its source file on disk still holds those points.
/// A modification of a recorded cloud during the read defers its revision change: an accepted read
/// has verified the cloud unchanged since, so the change is dropped; a scope disposed unaccepted
/// (or a modification after verification) advances the revision once through
/// DocumentState.RecordDeferredPointCloudChange.
/// </summary>
internal sealed class PointCloudReadScope : IDisposable
{
    static PointCloudReadScope? _active;
    readonly DocumentState _state;
    readonly List<object> _events = new();
    readonly List<Source> _sources = new();
    readonly List<object> _verified = new();
    int _deferred, _deferredWhenVerified;
    bool _accepted, _disposed;

    sealed record Source(ObjectId Id, string Handle, string Path, int Count, string Digest, string Properties);

    public PointCloudReadScope(DocumentState state) { _state = state; _active = this; }

    public static void ContextChanged(string name, string detail) => _active?._events.Add(new { @event = name, detail });

    public static void Other(DocumentState state, string name, ObjectEventArgs? args, string? command)
    {
        if (_active is { } scope && ReferenceEquals(scope._state, state))
            scope._events.Add(new { @event = name, handle = args?.DBObject.Handle.ToString(), command });
    }

    /// <summary>Records a modification; true defers its revision change to the scope (only for a cloud the read recorded).</summary>
    public static bool Modified(DocumentState state, ObjectEventArgs args)
    {
        Other(state, "ObjectModified", args, null);
        if (_active is not { } scope || !ReferenceEquals(scope._state, state) || !scope._sources.Any(s => s.Id == args.DBObject.ObjectId)) return false;
        scope._deferred++;
        return true;
    }

    /// <summary>Marks the events between its start and its disposal as belonging to one stage of the read.</summary>
    public static IDisposable Stage(string stage)
    {
        _active?._events.Add(new { @event = "stage_begin", detail = stage });
        return new StageEnd(stage);
    }

    sealed class StageEnd(string stage) : IDisposable
    {
        public void Dispose() => _active?._events.Add(new { @event = "stage_end", detail = stage });
    }

    /// <summary>Called by the reader for each cloud it read, with the digest of the points it used.</summary>
    public static void RecordSource(DocumentState state, PointCloud cloud, string digest)
    {
        if (_active is { } scope && ReferenceEquals(scope._state, state))
            scope._sources.Add(new Source(cloud.ObjectId, Validation.NormalizeHandle(cloud.Handle.ToString()), cloud.SourceFileName, cloud.Points.Count, digest, Properties(cloud)));
    }

    static string Properties(PointCloud cloud) => Wire.Element(EntityAdapter.StoredProperties(cloud)).GetRawText();

    /// <summary>
    /// Reopens each recorded cloud in its own open-close transaction and rereads its source file:
    /// POINT_SOURCE_CHANGED (retryable) when the entity is gone or differs from what was read or the
    /// file holds other points, POINT_SOURCE_UNAVAILABLE when the file is missing or unreadable.
    /// </summary>
    public void VerifyAfterTransaction(string instance, CancellationToken cancellation)
    {
        if (_sources.Count == 0) throw new DomainException("POINT_SOURCE_CHANGED", "The read recorded no point source to verify.", true);
        var database = _state.Document.Database;
        foreach (var source in _sources)
        {
            cancellation.ThrowIfCancellationRequested();
            var cloudRef = new EntityRef(instance, _state.Id, source.Handle);
            DomainException Fail(string code, string reason) => new(code, "The point source changed or is unavailable after the read.", code == "POINT_SOURCE_CHANGED", new { cloud = cloudRef, source_file = source.Path, reason });
            var transaction = database.TransactionManager.StartOpenCloseTransaction();
            try
            {
                if (!source.Id.IsValid || source.Id.IsErased || source.Id.IsEffectivelyErased) throw Fail("POINT_SOURCE_CHANGED", "entity_erased");
                if (transaction.GetObject(source.Id, OpenMode.ForRead) is not PointCloud cloud || cloud.SourceFileName != source.Path
                    || PointCloudSource.Digest(cloud.Points) != source.Digest || Properties(cloud) != source.Properties)
                    throw Fail("POINT_SOURCE_CHANGED", "entity_changed");
            }
            finally
            {
                using (Stage("verification_transaction_dispose"))
                    transaction.Dispose();
            }
            Teigha.Geometry.Point3d[]? filePoints;
            try { filePoints = File.Exists(source.Path) ? PointCloudSource.ReadFile(source.Path) : throw Fail("POINT_SOURCE_UNAVAILABLE", "source_file_missing"); }
            catch (IOException) { throw Fail("POINT_SOURCE_UNAVAILABLE", "source_file_unreadable"); }
            catch (UnauthorizedAccessException) { throw Fail("POINT_SOURCE_UNAVAILABLE", "source_file_unreadable"); }
            if (filePoints is null || PointCloudSource.Digest(filePoints) != source.Digest) throw Fail("POINT_SOURCE_CHANGED", "source_file_differs");
            _verified.Add(new { cloud = cloudRef, source_file = source.Path, point_count = source.Count, points_digest = source.Digest });
        }
        _deferredWhenVerified = _deferred;
    }

    /// <summary>The reader's data with the verification status and the recorded events added as point_source_status.</summary>
    public object AttachStatus(object? data)
    {
        var result = Wire.Element(data).EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value.Clone(), StringComparer.Ordinal);
        result["point_source_status"] = new { verified = _verified.ToArray(), deferred_modifications = _deferred, events = Snapshot() };
        return result;
    }

    /// <summary>Accepts the read; it takes effect only once every recorded cloud was verified.</summary>
    public void Accept() => _accepted = _sources.Count > 0 && _verified.Count == _sources.Count;

    public object[] Snapshot() => _events.ToArray();

    /// <summary>Deferred modifications that verification did not cover advance the revision once.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (ReferenceEquals(_active, this)) _active = null;
        if (_deferred > (_accepted ? _deferredWhenVerified : 0)) _state.RecordDeferredPointCloudChange();
    }
}
