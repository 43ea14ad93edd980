using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// A byte budget measured on the wire form: Add counts each value's serialized size and refuses the
/// one that passes the budget, so a result is refused before it is built rather than cut short.
/// </summary>
internal sealed class SerializedCapacity
{
    readonly long _budget;
    readonly Action? _cancel;
    long _used;
    public SerializedCapacity(long budget, Action? cancel) { _budget = budget; _cancel = cancel; }

    public void Add(object? value)
    {
        _cancel?.Invoke();
        _used += JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json).Length;
        if (_used > _budget) throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "The result would exceed the response byte budget; request fewer objects.", false, new { budget = _budget });
    }

    public static void Check(object? value, long budget, Action? cancel) => new SerializedCapacity(budget, cancel).Add(value);
}
