using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Puts Function (Sum, Average, Min, Max or Count) over Range into one cell of the named tables.
/// Without a Range, the range is the run of numeric cells directly above the cell in its column.
/// </summary>
[WireType("set_table_formula_range")]
internal sealed class TableFormulaRangeSpec : EditSpec
{
    public int Row { get; init; }
    public int Column { get; init; }
    public string Function { get; init; } = "Sum";
    public TableCellRangeSpec? Range { get; init; }
}
