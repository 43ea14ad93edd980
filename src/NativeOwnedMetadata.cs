using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>The metadata a native object owns, as plain values: its XData and the entries of its extension dictionary.</summary>
internal static class NativeOwnedMetadata
{
    /// <summary>XData entries as code and value, each charged to the caller's budget before it is kept.</summary>
    internal static object[] Buffer(ResultBuffer xdata, Action cancel, Action<object> charge)
        => xdata.AsArray().Select(item => { cancel(); object value = new { code = item.TypeCode, value = Value(item.Value) }; charge(value); return value; }).ToArray();

    /// <summary>A value as the wire carries it: ids as handles, points and vectors as arrays.</summary>
    internal static object? Value(object? value) => value switch
    {
        ObjectId id => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString()),
        Point3d p => new[] { p.X, p.Y, p.Z },
        Vector3d v => new[] { v.X, v.Y, v.Z },
        Point2d p => new[] { p.X, p.Y },
        null or string or bool or short or int or long or double => value,
        _ => value.ToString(),
    };

    /// <summary>
    /// The entries of the owner's extension dictionary (when asked) as key, type and handle, leaving
    /// out the entry named except; no dictionary owns the same as an empty one. With xdata, the
    /// owner's XData as well.
    /// </summary>
    internal static object Capture(DBObject owner, Transaction tr, Action cancel, bool extensionDictionary, string? except = null, bool xdata = false)
    {
        cancel();
        object[] entries = [];
        if (extensionDictionary && !owner.ExtensionDictionary.IsNull)
            entries = ((DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForRead)).Cast<DBDictionaryEntry>()
                .Where(entry => !string.Equals(entry.Key, except, StringComparison.OrdinalIgnoreCase))
                .Select(entry => { cancel(); return (object)new { key = entry.Key, type = entry.Value.ObjectClass.Name, handle = Value(entry.Value) }; }).ToArray();
        using var data = xdata ? owner.XData : null;
        return new { entries, xdata = data is null ? null : Buffer(data, cancel, _ => { }) };
    }
}
