/*
 * After commit: a created or renamed style is found under its final name, and a deleted style is
 * erased and no longer found.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadNativeStyleLifecycle
{
    /// <summary>
    /// Runs after commit in a transaction of its own. It throws NATIVE_STYLE_MISMATCH at the first
    /// item whose style state differs from its request.
    /// </summary>
    internal static void VerifyCommitted(List<CadStructureWriter.Item> items, Database db, Action cancel)
    {
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var item in items)
        {
            cancel();
            var edit = (NativeStyleEdit)item.Edit;
            // Text and dimension styles are looked up in symbol tables and table styles in a
            // dictionary. Any other kind is looked up in the multileader style dictionary.
            var container = tr.GetObject(edit.Kind switch { "text" => db.TextStyleTableId, "dimension" => db.DimStyleTableId, "table" => db.TableStyleDictionaryId, _ => db.MLeaderStyleDictionaryId }, OpenMode.ForRead);
            bool Has(string name) => container is SymbolTable table ? table.Has(name) : ((DBDictionary)container).Contains(name);
            // A rename passes when the new name exists, the old one is gone and the record is
            // still live. Any operation other than create or rename is checked as a delete.
            var ok = edit.Operation switch
            {
                "create_style" => Has(edit.Name),
                "rename_style" => Has(edit.NewName!) && !Has(edit.Name) && !item.Target.IsErased,
                _ => item.Target.IsErased && !Has(edit.Name),
            };
            if (!ok) throw new DomainException("NATIVE_STYLE_MISMATCH", "A committed style differs from its request.", false, new { index = item.Index, kind = edit.Kind, name = edit.Name });
        }
    }
}
