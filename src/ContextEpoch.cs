namespace NanoCADBridge;

/// <summary>
/// Counts changes of the host's context (document activations, changed system variables) shared by
/// every document state, so each such change makes every revision read before it stale.
/// </summary>
internal sealed class ContextEpoch
{
    long _value;
    public long Value => Interlocked.Read(ref _value);
    public void Advance() => Interlocked.Increment(ref _value);
}
