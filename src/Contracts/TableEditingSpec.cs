namespace NanoCAD.Contracts;

/// <summary>
/// Inserts or deletes Count rows or columns of the named table at Index. An insert gives each new
/// row or column the Size (height or width) and may fill it from Values ([new row][column] or
/// [row][new column]). TableToken is the table's token as last read; FormulaReplacements give
/// formulas whose references the edit would remove.
/// </summary>
[WireType("insert_rows", "insert_columns", "delete_rows", "delete_columns")]
internal sealed class TableEditingSpec : NanoCADBridge.EditSpec
{
    public string Operation { get; init; } = "";
    public string TableToken { get; init; } = "";
    public int? Index { get; init; }
    public int? Count { get; init; }
    public double? Size { get; init; }
    public string[][]? Values { get; init; }
    public TableFormulaReplacement[]? FormulaReplacements { get; init; }
}
