namespace NanoCAD.Contracts;

/// <summary>A rectangle of table cells, rows and columns counted from 0, corners included.</summary>
public sealed record TableCellRangeSpec(int TopRow, int LeftColumn, int BottomRow, int RightColumn);
