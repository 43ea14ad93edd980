using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Checks and captures a table for a row or column insert or delete.</summary>
internal static class CadTableLifecycleEditor
{
    static bool Insert(TableEditingSpec edit) => edit.Operation.StartsWith("insert_", StringComparison.Ordinal);
    static bool Rows(TableEditingSpec edit) => edit.Operation.EndsWith("_rows", StringComparison.Ordinal);

    /// <summary>
    /// Captures the table and checks the texts an insert writes: Count rows of one text per column,
    /// or one row per table row of Count texts. The shape holds before and after the edit.
    /// </summary>
    internal static CadTableEditingReader.Snapshot CaptureEdit(Table table, TableEditingSpec edit, Action cancel)
    {
        var snapshot = CadTableEditingReader.Capture(table, cancel);
        if (Insert(edit))
            CadTableEditingReader.Need(edit.Values is { } values && values.Length == (Rows(edit) ? edit.Count : snapshot.Rows)
                && values.All(row => row?.Length == (Rows(edit) ? snapshot.Columns : edit.Count) && row.All(text => text is not null)),
                "An insert gives values: one text per new cell, as [new row][column] or [row][new column].", "INVALID_ARGUMENT");
        return snapshot;
    }

    /// <summary>Index and Count within the table, a delete leaving at least one row and column.</summary>
    internal static void Bounds(Table table, TableEditingSpec edit)
    {
        int size = Rows(edit) ? table.NumRows : table.NumColumns;
        if (edit.Index is not { } index || edit.Count is not { } count || index < 0 || count < 1
            || (Insert(edit) ? index > size : (long)index + count > size || count >= size))
            throw new DomainException("CELL_OUT_OF_RANGE", "index and count lie outside the table, or the delete would leave no row or column.", false,
                new { handle = table.Handle.ToString(), edit.Operation, edit.Index, edit.Count, size });
    }

    /// <summary>The table as Apply finds it: live in the drawing being edited, on an unlocked layer, the edit within its bounds.</summary>
    internal static void CheckSource(Table table, TableEditingSpec edit, Database db, Transaction tx, Action cancel)
    {
        cancel();
        CadTableEditingReader.Need(!table.IsErased && table.Database == db, "The table is erased or not in this drawing.", "OBJECT_ERASED");
        CadTableEditingReader.Need(!((LayerTableRecord)tx.GetObject(table.LayerId, OpenMode.ForRead)).IsLocked, "The table's layer is locked.", "LAYER_UNAVAILABLE");
        Bounds(table, edit);
    }
}
