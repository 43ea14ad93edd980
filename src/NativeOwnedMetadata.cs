using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>What an entity owns besides its geometry, in wire form: its extension dictionary, fields, reactors and extended data.</summary>
internal sealed class NativeOwnedMetadata
{
    /// <summary>A value of extended data as JSON takes it: ids become handles, points arrays.</summary>
    public static object? Value(object? value) => value switch
    {
        ObjectId id => id.IsNull ? null : id.Handle.ToString(),
        Point3d p => new[] { p.X, p.Y, p.Z },
        Vector3d v => new[] { v.X, v.Y, v.Z },
        _ => value,
    };

    /// <summary>The records of a buffer, each also handed to add (a budget).</summary>
    public static object[] Buffer(ResultBuffer buffer, Action cancel, Action<object> add)
        => buffer.AsArray().Select(item => { cancel(); object record = new { code = item.TypeCode, value = Value(item.Value) }; add(record); return record; }).ToArray();

    /// <summary>
    /// The owned data: the extension dictionary's entries (with includeDictionary), whether it has
    /// fields, its reactors (with includeReactors) and extended data; each entry goes to add. A list
    /// of records (the dictionary's entries, then one of the rest), as CadSolidReplacement reads it.
    /// </summary>
    public static object[] Capture(Entity entity, Transaction tx, Action cancel, bool includeDictionary, Action<object>? add = null, bool includeReactors = true)
    {
        cancel();
        object[]? dictionary = null;
        if (includeDictionary && !entity.ExtensionDictionary.IsNull)
            dictionary = ((DBDictionary)tx.GetObject(entity.ExtensionDictionary, OpenMode.ForRead)).Cast<DBDictionaryEntry>()
                .Select(e => { cancel(); object item = new { key = e.Key, type = tx.GetObject(e.Value, OpenMode.ForRead).GetType().Name, handle = e.Value.Handle.ToString() }; add?.Invoke(item); return item; }).ToArray();
        using var reactors = entity.GetPersistentReactorIds();
        return [.. dictionary ?? [], new
        {
            extension_dictionary = dictionary, has_fields = entity.HasFields,
            reactors = includeReactors ? reactors.Select(id => id.Handle.ToString()).OrderBy(h => h, StringComparer.Ordinal).ToArray() : null,
            xdata = entity.XData is { } xdata ? Buffer(xdata, cancel, add ?? (_ => { })) : null,
        }];
    }
}
