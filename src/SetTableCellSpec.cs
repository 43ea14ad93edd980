namespace NanoCADBridge;

/// <summary>Sets one cell (row and column from 0) of the named tables to literal Text or to a Formula ("=A1+B2", "=Sum(A1:A4)"); exactly one of the two.</summary>
internal sealed class SetTableCellSpec : EditSpec
{
    public int Row { get; init; }
    public int Column { get; init; }
    public string? Text { get; init; }
    public string? Formula { get; init; }
}
