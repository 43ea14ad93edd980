using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NanoCAD.Contracts;

/// <summary>
/// Table formulas as the bridge writes them: "=" then numbers, A1 references (a $ anchors the
/// column or the row), + - * /, unary minus, parentheses, and Sum, Average, Min, Max or Count
/// over expressions and ranges (A1:B4). Anything else is UNSUPPORTED_TABLE_FORMULA. Two formulas
/// mean the same when their canonical texts (upper-case references, canonical function names and
/// numbers, no spaces) are equal.
/// </summary>
public static partial class NativeTableFormula
{
    static readonly string[] Functions = ["Sum", "Average", "Min", "Max", "Count"];
    static readonly Regex Lexer = new(@"\G(?:\s+|(?<ca>\$?)(?<col>[A-Za-z]{1,3})(?<ra>\$?)(?<row>\d{1,9})\b|(?<num>\d+(\.\d+)?([eE][-+]?\d+)?)|(?<fn>[A-Za-z]+)|(?<op>[-+*/():,]))", RegexOptions.Compiled);

    /// <summary>A token at At (Length characters) of the source; Kind is 'r' (reference), 'n', 'f' or 'o'; Text is its canonical text.</summary>
    internal sealed record Token(int At, int Length, char Kind, string Text, int Row = 0, int Column = 0, bool ColumnAnchor = false, bool RowAnchor = false);

    static DomainException Unsupported(string formula) => new("UNSUPPORTED_TABLE_FORMULA",
        "Table formulas are \"=\" with numbers, A1 references, + - * /, parentheses and Sum, Average, Min, Max or Count over expressions and ranges.", false, new { formula });

    /// <summary>A reference's canonical text: anchors, column letters, row from 1.</summary>
    internal static string Reference(int row, int column, bool columnAnchor, bool rowAnchor)
        => (columnAnchor ? "$" : "") + NanoCADBridge.CadTableFormulaRange.Name(0, column)[..^1] + (rowAnchor ? "$" : "") + (row + 1);

    static List<Token> Lex(string formula, Action cancel)
    {
        if (!formula.StartsWith('=') || formula.Count(c => c == '(') > 64) throw Unsupported(formula);
        var tokens = new List<Token>();
        for (int at = 1; at < formula.Length;)
        {
            cancel();
            var m = Lexer.Match(formula, at);
            if (!m.Success || m.Length == 0) throw Unsupported(formula);
            if (m.Groups["col"].Success)
            {
                int row = int.Parse(m.Groups["row"].Value, CultureInfo.InvariantCulture) - 1;
                int column = m.Groups["col"].Value.ToUpperInvariant().Aggregate(0, (a, c) => a * 26 + c - 'A' + 1) - 1;
                bool ca = m.Groups["ca"].Length > 0, ra = m.Groups["ra"].Length > 0;
                if (row < 0) throw Unsupported(formula);
                tokens.Add(new(at, m.Length, 'r', Reference(row, column, ca, ra), row, column, ca, ra));
            }
            else if (m.Groups["num"].Success) tokens.Add(new(at, m.Length, 'n', double.Parse(m.Value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)));
            else if (m.Groups["fn"].Success) tokens.Add(new(at, m.Length, 'f', Functions.FirstOrDefault(f => f.Equals(m.Value, StringComparison.OrdinalIgnoreCase)) ?? throw Unsupported(formula)));
            else if (m.Groups["op"].Success) tokens.Add(new(at, m.Length, 'o', m.Value));
            at += m.Length;
        }
        return tokens;
    }

    /// <summary>The formula's tokens and the indexes of the tokens that open a range (first corner, ":", second corner).</summary>
    internal static (List<Token> Tokens, HashSet<int> Ranges) Parse(string formula, Action cancel)
    {
        var t = Lex(formula, cancel); var ranges = new HashSet<int>(); int i = 0;
        string? Op() => i < t.Count && t[i].Kind == 'o' ? t[i].Text : null;
        void Expect(string op) { if (Op() != op) throw Unsupported(formula); i++; }
        void Sum() { Product(); while (Op() is "+" or "-") { i++; Product(); } }
        void Product() { Unary(); while (Op() is "*" or "/") { i++; Unary(); } }
        void Unary()
        {
            if (Op() == "-") { i++; Unary(); return; }
            if (i >= t.Count) throw Unsupported(formula);
            var token = t[i++];
            if (token.Kind is 'n' or 'r') return;
            if (token.Text == "(") { Sum(); Expect(")"); return; }
            if (token.Kind != 'f') throw Unsupported(formula);
            Expect("(");
            do
            {
                if (i + 2 < t.Count && t[i].Kind == 'r' && t[i + 1].Text == ":" && t[i + 2].Kind == 'r') { ranges.Add(i); i += 3; }
                else Sum();
            } while (Op() == "," && ++i > 0);
            Expect(")");
        }
        Sum();
        if (i != t.Count) throw Unsupported(formula);
        return (t, ranges);
    }

    /// <summary>The canonical text the table stores for a formula.</summary>
    public static string NativeExpression(string formula, Action cancel) => "=" + string.Concat(Parse(formula, cancel).Tokens.Select(t => t.Text));

    public static bool SameMeaning(string wanted, string actual, Action cancel) => NativeExpression(wanted, cancel) == NativeExpression(actual, cancel);

    /// <summary>Refuses a formula graph (cell to the cells it reads) in which a cell reached from the roots reads itself, directly or not.</summary>
    public static void RequireAcyclic(IReadOnlyDictionary<TableFormulaReference, TableFormulaReference[]> graph,
        IEnumerable<TableFormulaReference> roots, Action cancel)
    {
        var done = new Dictionary<TableFormulaReference, bool>();
        foreach (var root in roots)
        {
            if (done.ContainsKey(root)) continue;
            var stack = new Stack<(TableFormulaReference Cell, int Next)>(); stack.Push((root, 0)); done[root] = false;
            while (stack.Count > 0)
            {
                cancel();
                var (cell, next) = stack.Pop();
                var edges = graph.TryGetValue(cell, out var e) ? e : Array.Empty<TableFormulaReference>();
                if (next == edges.Length) { done[cell] = true; continue; }
                stack.Push((cell, next + 1));
                if (!done.TryGetValue(edges[next], out var finished)) { done[edges[next]] = false; stack.Push((edges[next], 0)); }
                else if (!finished) throw new DomainException("UNSUPPORTED_TABLE_FORMULA", "Table formulas would read their own cell through a cycle.", false,
                    new { row = edges[next].Row, column = edges[next].Column });
            }
        }
    }
}
