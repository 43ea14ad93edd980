using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Records the drawing events that happen while an analyze_point_cloud read is open, so a failed
/// read can report what changed under it. One scope is active at a time, on the bridge thread;
/// the static members are the event hooks DocumentRegistry and DocumentState call for every event,
/// and they record nothing while no scope is open.
/// </summary>
internal sealed class PointCloudReadScope402 : IDisposable
{
    static PointCloudReadScope402? _active;
    readonly DocumentState _state;
    readonly List<object> _events = new();

    public PointCloudReadScope402(DocumentState state) { _state = state; _active = this; }

    public static void ContextChanged(string name, string detail) => _active?._events.Add(new { @event = name, detail });

    public static void Other(DocumentState state, string name, ObjectEventArgs? args, string? command)
    {
        if (_active is { } scope && ReferenceEquals(scope._state, state))
            scope._events.Add(new { @event = name, handle = args?.DBObject.Handle.ToString(), command });
    }

    /// <summary>Records a modification; true would defer its revision change to the scope.</summary>
    public static bool Modified(DocumentState state, ObjectEventArgs args)
    {
        Other(state, "ObjectModified", args, null);
        return false;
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

    public object[] Snapshot() => _events.ToArray();

    public void Dispose() { if (ReferenceEquals(_active, this)) _active = null; }
}
