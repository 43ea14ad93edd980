using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Table value edits: what a table owns besides its cells.</summary>
internal static class CadTableValueEditor
{
    /// <summary>The table's readable owned metadata: whether it has fields, its extended data and its extension dictionary's entries.</summary>
    internal static JsonElement Metadata(Table table, Transaction tx, Action cancel)
    {
        cancel();
        var entries = table.ExtensionDictionary.IsNull ? [] : ((DBDictionary)tx.GetObject(table.ExtensionDictionary, OpenMode.ForRead))
            .Cast<DBDictionaryEntry>().Select(e => new { key = e.Key, handle = e.Value.Handle.ToString(), type = tx.GetObject(e.Value, OpenMode.ForRead).GetType().Name }).ToArray();
        return Wire.Element(new
        {
            has_fields = table.HasFields,
            xdata = table.XData?.AsArray().Select(v => new { code = v.TypeCode, value = v.Value?.ToString() }).ToArray(),
            extension_dictionary = entries,
        });
    }
}
