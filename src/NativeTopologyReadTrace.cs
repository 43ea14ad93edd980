namespace NanoCADBridge;

/// <summary>
/// Records the steps of a native face or edge read and the document revision at each, so a read
/// that finds the document changed can tell where. One trace is active at a time; Observe records
/// into it and does nothing while none is open.
/// </summary>
internal sealed class NativeTopologyReadTrace : IDisposable
{
    static NativeTopologyReadTrace? _active;
    readonly DocumentState _state;
    readonly List<object> _steps = new();
    public NativeTopologyReadTrace(DocumentState state) { _state = state; _active = this; }

    public static void Observe(string step, object? marker = null) => _active?._steps.Add(new { step, marker = marker?.ToString(), revision = _active._state.Revision });

    public object[] Snapshot() => _steps.ToArray();

    public void Dispose() { if (ReferenceEquals(_active, this)) _active = null; }
}
