using System.Text.Json;

namespace NanoCAD.Contracts;

/// <summary>A retained formula cell of a row or column edit: where it was and is, what was planned ("replaced", "preserved" or "remapped") and what the table stores and computes now.</summary>
public sealed record TableFormulaTopologyChange(int row_before, int column_before, int row, int column, string action,
    string formula_before, string formula_planned, string formula_stored, string data_type, string unit_type,
    JsonElement value, string? evaluation_unavailable_reason);
