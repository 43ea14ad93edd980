namespace NanoCAD.Contracts;

/// <summary>The formula a retained formula cell (at its coordinates before the edit) takes after a row or column edit.</summary>
public sealed record TableFormulaReplacement(int Row, int Column, string Formula);
