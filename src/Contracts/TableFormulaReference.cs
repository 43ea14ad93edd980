namespace NanoCAD.Contracts;

/// <summary>One table cell a formula names, row and column from 0.</summary>
public sealed record TableFormulaReference(int Row, int Column);
