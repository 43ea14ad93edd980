/*
 * Expands set_table_formula_range edits into plain set_table_cell formulas, reading the tables
 * they name: a range given is checked against the table's size, and a range left out becomes the
 * run of numeric cells directly above the target cell.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadTableFormulaRange
{
    /// <summary>
    /// True when at least one operation is a range spec; with none, Expand would only copy the
    /// operations into a new array.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(op => op is TableFormulaRangeSpec);

    /// <summary>A cell's A1 name: column letters (A, B, ... Z, AA) and its row from 1.</summary>
    internal static string Name(int row, int column)
    {
        // Bijective base 26 with no zero digit: column 25 gives c 26 and the letter Z; column 27
        // gives c 28, first B from 27 % 26, then c 1 and A, so AB. Row 0 of column 27 is AB1.
        var letters = ""; for (var c = column + 1; c > 0; c = (c - 1) / 26) letters = (char)('A' + (c - 1) % 26) + letters;
        return letters + (row + 1);
    }

    internal static ModifyArguments Expand(ModifyArguments args, DocumentState state, Transaction tr, Action cancel)
    {
        var db = state.Document.Database;
        var operations = new List<EditSpec>();
        for (var i = 0; i < args.Operations.Length; i++)
        {
            if (args.Operations[i] is not TableFormulaRangeSpec spec) { operations.Add(args.Operations[i]); continue; }
            // The name is matched without regard to case, and the canonical spelling from this
            // list is what goes into the formula text.
            var function = new[] { "Sum", "Average", "Min", "Max", "Count" }.FirstOrDefault(f => string.Equals(f, spec.Function, StringComparison.OrdinalIgnoreCase))
                ?? throw new DomainException("INVALID_ARGUMENT", "function is Sum, Average, Min, Max or Count.", false, new { index = i, spec.Function });
            // Each handle yields its own cell edit, checked against that handle's table, so one
            // spec can write the same formula cell into several tables.
            foreach (var handle in spec.Handles)
            {
                cancel();
                if (tr.GetObject(CadStructureWriter.Find(db, handle), OpenMode.ForRead) is not Table table)
                    throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "A formula range is set on a table.", false, new { index = i, handle });
                bool Inside(int row, int column) => row >= 0 && column >= 0 && row < table.NumRows && column < table.NumColumns;
                var range = spec.Range;
                if (range is null)
                {
                    // Walks upward while the cell above is inside the table, holds a double and
                    // has no formula. Target row 5 with numbers in rows 2 to 4 and text in row 1
                    // stops at top 2, giving rows 2 to 4 of the same column.
                    var top = spec.Row;
                    while (Inside(top - 1, spec.Column) && table.GetValue(top - 1, spec.Column) is double && table.GetFormula(top - 1, spec.Column, 0) is null) top--;
                    // The walk never moved, so the cell directly above is missing, non-numeric or
                    // a formula.
                    if (top == spec.Row) throw new DomainException("INVALID_ARGUMENT", "No numeric cells lie directly above the cell; give range.", false, new { index = i, handle });
                    range = new TableCellRangeSpec(top, spec.Column, spec.Row - 1, spec.Column);
                }
                // Runs for given and derived ranges alike, and also rejects an inverted range
                // whose corners are both inside the table.
                if (!Inside(spec.Row, spec.Column) || !Inside(range.TopRow, range.LeftColumn) || !Inside(range.BottomRow, range.RightColumn)
                    || range.TopRow > range.BottomRow || range.LeftColumn > range.RightColumn)
                    throw new DomainException("CELL_OUT_OF_RANGE", "The cell or range lies outside the table.", false, new { index = i, handle });
                // A range that contains its own target cell would make the formula refer to
                // itself.
                if (spec.Row >= range.TopRow && spec.Row <= range.BottomRow && spec.Column >= range.LeftColumn && spec.Column <= range.RightColumn)
                    throw new DomainException("INVALID_ARGUMENT", "A formula cell cannot lie in its own range.", false, new { index = i, handle });
                // For example, Sum over rows 2 to 4 of column 2 becomes =Sum(C3:C5).
                operations.Add(new SetTableCellSpec { Handles = [handle], Row = spec.Row, Column = spec.Column,
                    Formula = $"={function}({Name(range.TopRow, range.LeftColumn)}:{Name(range.BottomRow, range.RightColumn)})" });
            }
        }
        // Range specs are replaced in place, so every other operation keeps its position relative
        // to the new cell edits.
        return args with { Operations = operations.ToArray() };
    }
}
