// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// A table keeps rows of cells (text, formula, data type, protection); formulas are evaluated for real
// (A1 references, + - * /, Sum/Average/Min/Max/Count over ranges) when a value is read.
using System.Globalization;
using System.Text.RegularExpressions;
using Teigha.Geometry;

namespace Teigha.DatabaseServices;

/// <summary>
/// Keeps each cell as a small record in rows of arrays, with column widths in a separate list, so
/// the column count is the number of widths. Formulas are evaluated when a value or text is read,
/// recursing through referenced cells and stopping past a depth of 64.
/// </summary>
public enum DataType { Unknown = 0, Long = 1, Double = 2, String = 4, Date = 8, General = 512 }
public enum UnitType { Unitless = 0, Distance = 1, Angle = 2, Area = 4, Volume = 8, Currency = 16, Percentage = 32 }
[Flags] public enum CellStates { None = 0, ContentLocked = 1, ContentReadOnly = 2, FormatLocked = 4, FormatReadOnly = 8, Linked = 16 }

public class Table : Entity
{
    sealed class Cell : ICopyable
    {
        public string Text = ""; public string? Formula; public DataType DataType = DataType.General; public UnitType UnitType = UnitType.Unitless;
        public CellStates State; public ObjectId TextStyle; public double Rotation, Scale = 1; public bool AutoScale;
        public object Copy() => MemberwiseClone();
    }
    sealed class Row : ICopyable
    {
        public Cell[] Cells = Array.Empty<Cell>(); public double Height = 10;
        public object Copy() => new Row { Cells = Cells.Select(c => (Cell)c.Copy()).ToArray(), Height = Height };
    }
    List<Row> _rows = new();
    List<double> _widths = new();

    public Point3d Position { get; set; }
    public Vector3d Direction { get; set; } = Vector3d.XAxis;
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public ObjectId TableStyle { get; set; }
    public int NumRows => _rows.Count;
    public int NumColumns => _widths.Count;
    public void SetSize(int rows, int columns)
    {
        _widths = Enumerable.Repeat(30.0, columns).ToList();
        _rows = Enumerable.Range(0, rows).Select(_ => new Row { Cells = Enumerable.Range(0, columns).Select(_ => new Cell()).ToArray() }).ToList();
    }
    public double GetRowHeight(int row) => _rows[row].Height;
    public void SetRowHeight(int row, double height) => _rows[row].Height = height;
    public double GetColumnWidth(int column) => _widths[column];
    public void SetColumnWidth(int column, double width) => _widths[column] = width;

    Cell At(int row, int column) => row >= 0 && row < _rows.Count && column >= 0 && column < _widths.Count ? _rows[row].Cells[column] : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex, "Cell out of range.");
    public string GetTextString(int row, int column) => At(row, column) is { Formula: not null } c ? Format(Value(row, column, 0)) : At(row, column).Text;
    public void SetTextString(int row, int column, string text) { var c = At(row, column); c.Text = text; c.Formula = null; }
    /// <summary>
    /// The content index is ignored here: each cell has one content, whereas cells in nanoCAD
    /// tables can hold several contents, chosen by this index.
    /// </summary>
    public string? GetFormula(int row, int column, int content) => At(row, column).Formula;
    public void SetFormula(int row, int column, int content, string formula) { var c = At(row, column); c.Formula = formula; c.Text = ""; }
    public DataType GetDataType(int row, int column) => At(row, column).DataType;
    public UnitType GetUnitType(int row, int column) => At(row, column).UnitType;
    public void SetDataType(int row, int column, DataType type, UnitType unit) { var c = At(row, column); c.DataType = type; c.UnitType = unit; }
    public CellStates GetCellState(int row, int column) => At(row, column).State;
    public void SetCellState(int row, int column, CellStates state) => At(row, column).State = state;
    public bool IsContentEditable(int row, int column) => (At(row, column).State & (CellStates.ContentLocked | CellStates.ContentReadOnly)) == 0;
    public bool IsFormatEditable(int row, int column) => (At(row, column).State & (CellStates.FormatLocked | CellStates.FormatReadOnly)) == 0;
    /// <summary>
    /// The content index is ignored here as well, as it is for rotation, scale and auto-scale
    /// below.
    /// </summary>
    public ObjectId GetTextStyleId(int row, int column, int content) => At(row, column).TextStyle is { IsNull: false } id ? id : (TableStyle.Target as TableStyle)?.TextStyle is { IsNull: false } styled ? styled : Database?.Textstyle ?? ObjectId.Null;
    public double GetRotation(int row, int column, int content) => At(row, column).Rotation;
    public double GetScale(int row, int column, int content) => At(row, column).Scale;
    public bool IsAutoScale(int row, int column, int content) => At(row, column).AutoScale;
    public void SetTextStyleId(int row, int column, int content, ObjectId style) => At(row, column).TextStyle = style;

    /// <summary>The cell's value: a formula is evaluated, a numeric or general cell whose text reads as a number parsed, anything else is its text.</summary>
    public object? GetValue(int row, int column) => At(row, column) is { Formula: not null } ? Value(row, column, 0) : Literal(At(row, column));
    static object? Literal(Cell c) => c.DataType is DataType.Long or DataType.Double or DataType.General && double.TryParse(c.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : c.Text;
    static string Format(object? value) => value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : value?.ToString() ?? "";

    double Value(int row, int column, int depth)
    {
        if (depth > 64) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Formula cycle.");
        var c = At(row, column);
        if (c.Formula is null) return Literal(c) is double d ? d : c.Text.Length == 0 ? 0 : double.NaN;
        var tokens = Regex.Matches(c.Formula.TrimStart('='), @"\$?[A-Za-z]+\$?\d+|\d+(\.\d+)?([eE][-+]?\d+)?|[A-Za-z]+|[-+*/():,]").Select(m => m.Value).ToList();
        int at = 0;
        string? Peek() => at < tokens.Count ? tokens[at] : null;
        (int row, int column) Reference(string token)
        {
            var m = Regex.Match(token.Replace("$", ""), @"^([A-Za-z]+)(\d+)$");
            return (int.Parse(m.Groups[2].Value) - 1, m.Groups[1].Value.ToUpperInvariant().Aggregate(0, (a, ch) => a * 26 + ch - 'A' + 1) - 1);
        }
        double Primary()
        {
            var t = tokens[at++];
            if (t == "(") { var v = Sum(); at++; return v; }
            if (t == "-") return -Primary();
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return n;
            if (Peek() == "(")
            {
                at++; var values = new List<double>();
                while (Peek() is not ")" and not null)
                {
                    if (Regex.IsMatch(tokens[at], @"^\$?[A-Za-z]+\$?\d+$") && at + 2 < tokens.Count && tokens[at + 1] == ":")
                    {
                        var (r1, c1) = Reference(tokens[at]); var (r2, c2) = Reference(tokens[at + 2]); at += 3;
                        for (int r = Math.Min(r1, r2); r <= Math.Max(r1, r2); r++) for (int k = Math.Min(c1, c2); k <= Math.Max(c1, c2); k++)
                            if (Value(r, k, depth + 1) is var v && !double.IsNaN(v) && !(At(r, k).Formula is null && At(r, k).Text.Length == 0)) values.Add(v);
                    }
                    else values.Add(Sum());
                    if (Peek() == ",") at++;
                }
                at++;
                return t.ToUpperInvariant() switch { "SUM" => values.Sum(), "AVERAGE" => values.Count == 0 ? double.NaN : values.Average(), "MIN" => values.Count == 0 ? double.NaN : values.Min(), "MAX" => values.Count == 0 ? double.NaN : values.Max(), "COUNT" => values.Count, _ => double.NaN };
            }
            var (rr, cc) = Reference(t); return Value(rr, cc, depth + 1);
        }
        double Product() { var v = Primary(); while (Peek() is "*" or "/") v = tokens[at++] == "*" ? v * Primary() : v / Primary(); return v; }
        double Sum() { var v = Product(); while (Peek() is "+" or "-") v = tokens[at++] == "+" ? v + Product() : v - Product(); return v; }
        try { var result = Sum(); return at == tokens.Count ? result : double.NaN; }
        catch (ArgumentOutOfRangeException) { return double.NaN; }
    }

    /// <summary>Inserts count empty rows of the given height before index.</summary>
    public void InsertRows(int index, double height, int count)
    {
        if (index < 0 || index > _rows.Count || count < 1) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        _rows.InsertRange(index, Enumerable.Range(0, count).Select(_ => new Row { Height = height, Cells = Enumerable.Range(0, NumColumns).Select(_ => new Cell()).ToArray() }));
    }
    public void InsertColumns(int index, double width, int count)
    {
        if (index < 0 || index > _widths.Count || count < 1) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        _widths.InsertRange(index, Enumerable.Repeat(width, count));
        foreach (var row in _rows) { var cells = row.Cells.ToList(); cells.InsertRange(index, Enumerable.Range(0, count).Select(_ => new Cell())); row.Cells = cells.ToArray(); }
    }
    public void DeleteRows(int index, int count)
    {
        if (index < 0 || count < 1 || index + count > _rows.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        _rows.RemoveRange(index, count);
    }
    public void DeleteColumns(int index, int count)
    {
        if (index < 0 || count < 1 || index + count > _widths.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        _widths.RemoveRange(index, count);
        foreach (var row in _rows) { var cells = row.Cells.ToList(); cells.RemoveRange(index, count); row.Cells = cells.ToArray(); }
    }
    /// <summary>
    /// Both bodies are empty in this stub, so nothing is laid out or rebuilt. In nanoCAD, these
    /// calls recompute the table's layout and its graphics block.
    /// </summary>
    public void GenerateLayout() { }
    public void RecomputeTableBlock(bool forceUpdate) { }

    /// <summary>The table's box, hanging from Position (its top-left corner) along Direction and down.</summary>
    protected override IEnumerable<Point3d> ExtentPoints()
    {
        var x = Direction.GetNormal(); var y = Normal.CrossProduct(x); double w = _widths.Sum(), h = _rows.Sum(r => r.Height);
        return new[] { Position, Position + x * w, Position - y * h, Position + x * w - y * h };
    }
    public override void TransformBy(Matrix3d m)
    {
        var x = Direction.GetNormal().TransformBy(m); var factor = x.Length;
        Position = Position.TransformBy(m); Direction = x.GetNormal(); Normal = Normal.TransformBy(m).GetNormal();
        _widths = _widths.Select(w => w * factor).ToList(); foreach (var row in _rows) row.Height *= factor;
    }
}
