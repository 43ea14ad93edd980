// Stands in for nanoCAD's managed API (Multicad.DatabaseServices.DocumentVariables): nanoCAD is not on these machines.
// Document variables keep a name, an expression, its evaluated value and whether it is an angle
// (degrees); setting an expression re-evaluates every variable that depends on it.
using System.Globalization;

namespace Multicad.DatabaseServices.DocumentVariables
{
    [Flags] public enum VariableType { User = 1, FeatureParameter = 2, Dim2DConstraint = 4 }

    internal sealed record Variable(string Name, VariableType Type, string Expression, double? Value, McObjectId Host, bool Angular, McObjectId Owner);

    public sealed class VariableInfo
    {
        internal VariableInfo(Variable v) { Name = v.Name; Type = v.Type; Expression = v.Expression; }
        public string Name { get; }
        public VariableType Type { get; }
        public string Expression { get; }
    }

    public sealed class DocumentVariablesManager : IDisposable
    {
        readonly McDocument _document;
        internal DocumentVariablesManager(McDocument document, Constraints.Constraint2dNetType type) { _document = document; ConstraintsNetworkType = type; }
        Dictionary<McObjectId, Variable> All => _document.Variables;
        public McObjectId DocumentId => _document.ID;
        public Constraints.Constraint2dNetType ConstraintsNetworkType { get; }
        public List<McObjectId>? GetAllVariables() => All.Where(p => !_document.IsPart || p.Value.Owner == _document.ID).Select(p => p.Key).ToList();
        public VariableInfo? GetVariableInfo(McObjectId id) => All.TryGetValue(id, out var v) ? new(v) : null;
        public bool GetVariableValue(McObjectId id, out double value) { value = All.GetValueOrDefault(id)?.Value ?? double.NaN; return All.GetValueOrDefault(id)?.Value is not null; }
        public McObjectId GetVariableHostObjectId(McObjectId id) => All.GetValueOrDefault(id)?.Host ?? McObjectId.Null;
        public bool IsAngularValue(McObjectId id) => All.GetValueOrDefault(id)?.Angular ?? false;
        /// <summary>Variables whose expressions name this one.</summary>
        public List<McObjectId>? GetDependentOnVariables(McObjectId id) =>
            All.TryGetValue(id, out var v) ? All.Where(p => p.Key != id && Expression.Names(p.Value.Expression).Contains(v.Name, StringComparer.OrdinalIgnoreCase)).Select(p => p.Key).ToList() : null;
        /// <summary>The objects driven by this variable and by the variables computed from it.</summary>
        public List<McObjectId>? GetDependentOn3dObjects(McObjectId id) => GetDependentOnVariables(id)?.Prepend(id)
            .Select(x => All[x].Host).Where(h => !h.IsNull && h.GetObject() is not McDocument).Distinct().ToList();
        /// <summary>Sets an expression of numbers, + - * / ^, parentheses and other variables' names; false when it cannot be evaluated.</summary>
        public bool SetVariableExpression(McObjectId id, string expression)
        {
            if (!All.TryGetValue(id, out var v)) return false;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool Reaches(string text) => Expression.Names(text).Any(n => n.Equals(v.Name, StringComparison.OrdinalIgnoreCase)
                || seen.Add(n) && All.Values.FirstOrDefault(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) is { } x && Reaches(x.Expression));
            if (Reaches(expression)) return false;
            var values = All.Values.Where(x => x != v && x.Value is not null).ToDictionary(x => x.Name, x => x.Value!.Value, StringComparer.OrdinalIgnoreCase);
            if (Expression.Evaluate(expression, values) is null) return false;
            All[id] = v with { Expression = expression };
            for (var pass = 0; pass < All.Count; pass++)
                foreach (var (key, x) in All.ToList())
                    All[key] = x with { Value = Expression.Evaluate(x.Expression, All.Values.Where(o => o.Value is not null && o != x).ToDictionary(o => o.Name, o => o.Value!.Value, StringComparer.OrdinalIgnoreCase)) };
            foreach (var host in GetDependentOn3dObjects(id)!) if (host.GetObject() is Mc3D.HistoryItem item && item.Status == Constants.McItemStatus.Ok) item._status = Constants.McItemStatus.NeedUpdate;
            return All[id].Value is not null;
        }
        /// <summary>A new user variable; null when the name is not a free identifier or the expression cannot be evaluated.</summary>
        public McObjectId AddVariable(string name, string expression)
        {
            if (!Free(name, McObjectId.Null)) return McObjectId.Null;
            var id = _document.AddVariable(McObjectId.Null, 0, false, VariableType.User);
            All[id] = All[id] with { Name = name };
            if (SetVariableExpression(id, expression)) return id;
            All.Remove(id);
            return McObjectId.Null;
        }
        /// <summary>Removes a user variable that no other variable names.</summary>
        public bool RemoveVariable(McObjectId id)
            => All.TryGetValue(id, out var v) && v.Type == VariableType.User && GetDependentOnVariables(id)!.Count == 0 && All.Remove(id);
        /// <summary>Renames a variable and the references to it in other expressions.</summary>
        public bool RenameVariable(McObjectId id, string name)
        {
            if (!All.TryGetValue(id, out var v) || !Free(name, id)) return false;
            foreach (var d in GetDependentOnVariables(id)!)
                All[d] = All[d] with { Expression = System.Text.RegularExpressions.Regex.Replace(All[d].Expression, @"[A-Za-z_]\w*", m => m.Value.Equals(v.Name, StringComparison.OrdinalIgnoreCase) ? name : m.Value) };
            All[id] = v with { Name = name };
            return true;
        }
        /// <summary>Evaluates an expression with the given names' values.</summary>
        public bool EvaluateExpression(string expression, IReadOnlyDictionary<string, double> values, out double value)
        {
            value = Expression.Evaluate(expression, new Dictionary<string, double>(values, StringComparer.OrdinalIgnoreCase)) ?? double.NaN;
            return !double.IsNaN(value);
        }
        bool Free(string name, McObjectId self) => System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z_]\w*$") && !name.Equals("pi", StringComparison.OrdinalIgnoreCase)
            && !All.Any(p => p.Key != self && p.Value.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public void Dispose() { }
    }

    /// <summary>Evaluates variable expressions by recursive descent.</summary>
    internal static class Expression
    {
        internal static IEnumerable<string> Names(string text) => System.Text.RegularExpressions.Regex.Matches(text, @"[A-Za-z_]\w*").Select(m => m.Value);
        internal static double? Evaluate(string text, IReadOnlyDictionary<string, double> names)
        {
            var pos = 0;
            try { var value = Sum(); return Skip() == text.Length && double.IsFinite(value) ? value : null; }
            catch (FormatException) { return null; }
            int Skip() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; return pos; }
            bool Eat(char c) { if (Skip() < text.Length && text[pos] == c) { pos++; return true; } return false; }
            double Sum() { var v = Product(); while (true) { if (Eat('+')) v += Product(); else if (Eat('-')) v -= Product(); else return v; } }
            double Product() { var v = Power(); while (true) { if (Eat('*')) v *= Power(); else if (Eat('/')) v /= Power(); else return v; } }
            double Power() { var v = Unary(); return Eat('^') ? Math.Pow(v, Power()) : v; }
            double Unary() => Eat('-') ? -Unary() : Eat('+') ? Unary() : Atom();
            double Atom()
            {
                if (Eat('(')) { var v = Sum(); return Eat(')') ? v : throw new FormatException(); }
                var start = Skip();
                if (pos < text.Length && (char.IsLetter(text[pos]) || text[pos] == '_'))
                {
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
                    var name = text[start..pos];
                    return names.TryGetValue(name, out var v) ? v : name.Equals("pi", StringComparison.OrdinalIgnoreCase) ? Math.PI : throw new FormatException();
                }
                while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] is '.' or 'e' or 'E' || pos > start && text[pos] is '+' or '-' && text[pos - 1] is 'e' or 'E')) pos++;
                return double.Parse(text[start..pos], NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }
    }
}
