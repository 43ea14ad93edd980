namespace NanoCAD.Contracts;

/// <summary>
/// A parsed table formula: its canonical text, the cells it names alone and the ranges it hands to
/// aggregates. Once expanded, References holds every cell it reads and AggregateOnlyReferences the
/// cells it reads only through ranges.
/// </summary>
public sealed record TableFormulaSyntax(string Expression, TableFormulaReference[] References,
    TableCellRangeSpec[] Ranges, TableFormulaReference[]? AggregateOnlyReferences = null);
