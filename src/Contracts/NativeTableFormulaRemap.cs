using System.Text;

namespace NanoCAD.Contracts;

/// <summary>
/// The cells a table formula reads, and its structural remapping when rows or columns are inserted
/// or deleted: every reference moves with its cell whatever its $ anchors, a range grows when cells
/// are inserted inside it and shrinks when part of it is deleted, and a reference to a deleted cell
/// (or a range deleted whole) is refused, so the caller gives that formula explicitly.
/// </summary>
public static partial class NativeTableFormula
{
    /// <summary>Parses a formula: its canonical text, the cells it names alone and its ranges (corners in order).</summary>
    public static TableFormulaSyntax Inspect(string formula, Action cancel)
    {
        var (tokens, ranges) = NativeTableFormula.Parse(formula, cancel);
        var corners = ranges.SelectMany(i => new[] { i, i + 2 }).ToHashSet();
        return new("=" + string.Concat(tokens.Select(t => t.Text)),
            tokens.Where((t, i) => t.Kind == 'r' && !corners.Contains(i)).Select(t => new TableFormulaReference(t.Row, t.Column)).Distinct().ToArray(),
            ranges.Order().Select(i => (a: tokens[i], b: tokens[i + 2])).Select(r => new TableCellRangeSpec(Math.Min(r.a.Row, r.b.Row),
                Math.Min(r.a.Column, r.b.Column), Math.Max(r.a.Row, r.b.Row), Math.Max(r.a.Column, r.b.Column))).ToArray());
    }

    /// <summary>Checks every cell and range against a table of rows by columns and lists the cells the ranges cover.</summary>
    public static TableFormulaSyntax Expand(TableFormulaSyntax syntax, int rows, int columns, Action cancel)
    {
        bool Inside(int row, int column) => row < rows && column < columns;
        if (!syntax.References.All(r => Inside(r.Row, r.Column)) || !syntax.Ranges.All(r => Inside(r.BottomRow, r.RightColumn)))
            throw new DomainException("CELL_OUT_OF_RANGE", "A formula reference lies outside the table.", false, new { formula = syntax.Expression, rows, columns });
        var covered = new List<TableFormulaReference>();
        foreach (var range in syntax.Ranges)
            for (int r = range.TopRow; r <= range.BottomRow; r++) { cancel(); for (int c = range.LeftColumn; c <= range.RightColumn; c++) covered.Add(new(r, c)); }
        var alone = syntax.References.ToHashSet();
        return syntax with { References = syntax.References.Union(covered).ToArray(), AggregateOnlyReferences = covered.Distinct().Where(c => !alone.Contains(c)).ToArray() };
    }

    /// <summary>
    /// The formula after Count rows (or columns) are inserted before, or deleted from, Index. The
    /// text comes back unchanged when no reference moves, else with the moved references rewritten.
    /// </summary>
    public static string RemapStructural(string formula, bool rows, bool insert, int index, int count, Action cancel)
    {
        var (tokens, ranges) = NativeTableFormula.Parse(formula, cancel);
        int? Map(int v) => insert ? v >= index ? checked(v + count) : v : v < index ? v : v >= (long)index + count ? v - count : null;
        DomainException Removed() => new("INVALID_ARGUMENT", "A formula reads cells the edit deletes; give its new formula in formula_replacements.", false, new { formula });
        var moved = new Dictionary<int, int>();
        for (int i = 0; i < tokens.Count; i++)
        {
            cancel();
            if (tokens[i].Kind != 'r') continue;
            int Axis(int k) => rows ? tokens[k].Row : tokens[k].Column;
            if (!ranges.Contains(i)) { moved[i] = Map(Axis(i)) ?? throw Removed(); continue; }
            int lo = Math.Min(Axis(i), Axis(i + 2)), hi = Math.Max(Axis(i), Axis(i + 2));
            if (!insert && lo >= index && hi < (long)index + count) throw Removed();
            // A deleted corner stops at the first retained cell inside the range.
            int newLo = Map(lo) ?? index, newHi = Map(hi) ?? index - 1;
            bool ordered = Axis(i) <= Axis(i + 2);
            moved[i] = ordered ? newLo : newHi; moved[i + 2] = ordered ? newHi : newLo; i += 2;
        }
        var text = new StringBuilder(); int at = 0;
        foreach (var (i, value) in moved.OrderBy(p => p.Key))
        {
            var t = tokens[i];
            if (value == (rows ? t.Row : t.Column)) continue;
            text.Append(formula, at, t.At - at).Append(NativeTableFormula.Reference(rows ? value : t.Row, rows ? t.Column : value, t.ColumnAnchor, t.RowAnchor));
            at = t.At + t.Length;
        }
        return at == 0 ? formula : text.Append(formula, at, formula.Length - at).ToString();
    }
}
