/*
 * CadModifier's table cell edits: a literal text or a formula over cells of the same table. A
 * formula may use numbers, A1 references (with $ anchors), ranges, + - * / and parentheses, and
 * Sum, Average, Min, Max and Count; its references must lie in the table and not on its own cell.
 */
using System.Text.RegularExpressions;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class CadModifier
{
    static readonly Regex FormulaToken = new(@"\$?([A-Za-z]+)\$?(\d+)|\d+(\.\d+)?([eE][-+]?\d+)?|[-+*/():,\s]", RegexOptions.Compiled);

    /// <summary>The 0-based cells a formula refers to, or null when it is not a formula this adapter writes.</summary>
    static (int Row, int Column)[]? References(string formula)
    {
        if (!formula.StartsWith('=')) return null;
        var body = Regex.Replace(formula[1..], @"\b(Sum|Average|Min|Max|Count)\s*\(", "(", RegexOptions.IgnoreCase);
        var matches = FormulaToken.Matches(body);
        if (matches.Sum(m => m.Length) != body.Length || body.Count(c => c == '(') != body.Count(c => c == ')')) return null;
        return matches.Where(m => m.Groups[1].Success).Select(m => (int.Parse(m.Groups[2].Value) - 1,
            m.Groups[1].Value.ToUpperInvariant().Aggregate(0, (a, c) => a * 26 + c - 'A' + 1) - 1)).ToArray();
    }

    static partial void TableCheck(EditSpec op, Entity? entity, ref bool? ok)
    {
        if (op is not SetTableCellSpec cell) return;
        if (entity is null) { ok = cell.Row >= 0 && cell.Column >= 0 && (cell.Text is null) != (cell.Formula is null) && (cell.Formula is null || References(cell.Formula) is not null); return; }
        if (entity is not Table table) { ok = false; return; }
        bool Inside(int row, int column) => row >= 0 && column >= 0 && row < table.NumRows && column < table.NumColumns;
        if (!Inside(cell.Row, cell.Column) || cell.Formula is { } f && References(f)!.Any(r => !Inside(r.Row, r.Column) || r == (cell.Row, cell.Column)))
            throw Fail("CELL_OUT_OF_RANGE", "The cell or a formula reference lies outside the table, or the formula refers to its own cell.", new { row = cell.Row, column = cell.Column });
        if (!table.IsContentEditable(cell.Row, cell.Column))
            throw Fail("UNSUPPORTED_TABLE_CONTENT", "The cell's content is protected.", new { row = cell.Row, column = cell.Column });
        ok = true;
    }

    static partial void PreviewTable(ModifyArguments args, int index, Resolved resolved, Transaction tr, Action cancel) { }

    /// <summary>Writes the cell; a formula cell becomes a Double cell, and a formula without a finite value is reported.</summary>
    static partial void ApplyTable(ModifyArguments args, int index, Entity entity, EntityRef source,
        Transaction tr, Action cancel, List<string>? documentation, ref TableTopologyChange? change)
    {
        if (args.Operations[index] is not SetTableCellSpec cell) return;
        var table = (Table)entity;
        if (cell.Formula is { } formula)
        {
            table.SetDataType(cell.Row, cell.Column, DataType.Double, UnitType.Unitless);
            table.SetFormula(cell.Row, cell.Column, 0, formula);
            if (table.GetValue(cell.Row, cell.Column) is not double value || !double.IsFinite(value))
                documentation?.Add("TABLE_FORMULA_EVALUATION_UNVERIFIED: A written formula has no finite native value; inspect the cells it refers to.");
        }
        else table.SetTextString(cell.Row, cell.Column, cell.Text!);
        table.RecomputeTableBlock(true);
    }
}
