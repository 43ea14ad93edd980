using System.Security.Cryptography;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Reads a table for editing: every cell (row-major) with its display text, merge and protection,
/// its content (type, unit, native value, formula, layout) and its stored state, the table's row
/// heights, column widths, identity and common properties, and a token (hex SHA-256 of all of it)
/// that a later edit must quote.
/// </summary>
internal static class CadTableEditingReader
{
    internal sealed record CellValue(int row, int column, string text, TableCellRangeSpec? merged_range, int content_count,
        bool content_editable, bool format_editable);

    /// <summary>A cell's content; native_value is null and evaluation_unavailable_reason says why when a formula has no finite value.</summary>
    internal sealed record ContentValue(string data_type, string unit_type, JsonElement native_value, string? double_bits, int content,
        double rotation, double scale, bool auto_scale, string? text_style, string? value_type, string native_content_type,
        string? formula, string? evaluation_unavailable_reason)
    {
        public object? native_formula_field { get; init; }
    }

    internal sealed record Snapshot(string Identity, JsonElement Common, int Rows, int Columns, double[] RowHeights, double[] ColumnWidths,
        CellValue[] Cells, ContentValue?[] Values, string[] CellOverrides)
    {
        public string Token { get; init; } = "";
    }

    internal static void Need(bool ok, string message, string code)
    {
        if (!ok) throw new DomainException(code, message);
    }

    /// <summary>Whether the cell is visible: unmerged, or the top-left cell of its merged range.</summary>
    internal static bool Anchor(CellValue cell) => cell.merged_range is not { } range || range.TopRow == cell.row && range.LeftColumn == cell.column;

    internal static Snapshot Capture(Table table, Action cancel)
    {
        int rows = table.NumRows, columns = table.NumColumns;
        var cells = new CellValue[rows * columns]; var values = new ContentValue?[cells.Length]; var states = new string[cells.Length];
        for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++)
        {
            cancel();
            string? formula = table.GetFormula(r, c, 0), text, reason = null; object? value;
            try { value = table.GetValue(r, c); text = table.GetTextString(r, c); }
            catch (Teigha.Runtime.Exception error) { value = null; text = ""; reason = error.Message; }
            if (value is double d && !double.IsFinite(d)) reason = "The native value is not a finite number.";
            int i = r * columns + c;
            cells[i] = new(r, c, text, null, 1, table.IsContentEditable(r, c), table.IsFormatEditable(r, c));
            values[i] = new(table.GetDataType(r, c).ToString(), table.GetUnitType(r, c).ToString(), Wire.Element(reason is null ? value : null),
                value is double bits ? BitConverter.DoubleToInt64Bits(bits).ToString("X16") : null, 0, table.GetRotation(r, c, 0),
                table.GetScale(r, c, 0), table.IsAutoScale(r, c, 0), table.GetTextStyleId(r, c, 0).Handle.ToString(), value?.GetType().Name,
                formula is null ? "Value" : "Formula", formula, formula is null ? null : reason);
            states[i] = table.GetCellState(r, c).ToString();
        }
        double[] P(Teigha.Geometry.Point3d p) => [p.X, p.Y, p.Z];
        double[] V(Teigha.Geometry.Vector3d v) => [v.X, v.Y, v.Z];
        var snapshot = new Snapshot($"{table.Handle}@{table.OwnerId.Handle}",
            Wire.Element(new { position = P(table.Position), direction = V(table.Direction), normal = V(table.Normal), table_style = table.TableStyle.Handle.ToString(),
                layer = table.LayerId.Handle.ToString(), color = table.ColorIndex, linetype = table.LinetypeId.Handle.ToString() }),
            rows, columns, Enumerable.Range(0, rows).Select(table.GetRowHeight).ToArray(), Enumerable.Range(0, columns).Select(table.GetColumnWidth).ToArray(),
            cells, values, states);
        return snapshot with { Token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(snapshot, Wire.Json))) };
    }
}
