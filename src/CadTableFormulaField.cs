using System.Text.Json;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Guards what a table's formulas own across an edit of the table.</summary>
internal static class CadTableFormulaField
{
    /// <summary>
    /// Requires the table's owned metadata unchanged, and the formula cells after the edit to be
    /// exactly the edited formulas (final coordinates); changed lists the formula cells before it.
    /// </summary>
    internal static void Verify(JsonElement metadataBefore, JsonElement metadataAfter, CadTableEditingReader.Snapshot before,
        CadTableEditingReader.Snapshot after, (int row, int column)[] changed, (int row, int column)[] edited, Action cancel)
    {
        cancel();
        CadTableEditingReader.Need(CadTableFormulaEditor.Exact(metadataBefore, metadataAfter),
            "Native table editing changed the table's fields, extended data or extension dictionary.", "NATIVE_TABLE_MISMATCH");
        var formulas = after.Cells.Where(c => after.Values[c.row * after.Columns + c.column]?.formula is not null).Select(c => (c.row, c.column)).ToHashSet();
        CadTableEditingReader.Need(formulas.SetEquals(edited) && changed.Length >= edited.Length && changed.Length == before.Values.Count(v => v?.formula is not null),
            "Native table editing left formulas in cells other than the retained formula cells.", "NATIVE_TABLE_MISMATCH");
    }
}
