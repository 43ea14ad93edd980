namespace NanoCADBridge;

/// <summary>A table at Position (its top left corner) with Rows by Columns cells; Cells gives the text row by row.</summary>
internal sealed class TableSpec : EntitySpec
{
    public required Point2 Position { get; init; }
    public int Rows { get; init; } = 1;
    public int Columns { get; init; } = 1;
    public double RowHeight { get; init; } = 8;
    public double ColumnWidth { get; init; } = 30;
    public string[][] Cells { get; init; } = [];
    public string TableStyle { get; init; } = "Standard";
}
