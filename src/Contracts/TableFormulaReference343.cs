namespace NanoCAD.Contracts;

/// <summary>One table cell a formula names, row and column from 0.</summary>
public sealed record TableFormulaReference343(int Row, int Column);
