/*
 * What the variable writers share. Graph reads the drawing's document variables as nodes (name,
 * expression, value, host); Plan takes the edited graph, refuses a cycle or an expression that does
 * not evaluate, and computes every changed and downstream value in dependency order. Rebuild
 * re-solves the sketches and rebuilds the bodies whose parameters changed; Run applies an edit under
 * one undo point and puts everything back when it fails before the commit.
 */
using System.Text.RegularExpressions;
using Multicad;
using Multicad.Constants;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class ModelVariableEdit
{
    /// <summary>A variable: Key is its id text ("new:i" for one a batch creates, Native null then).</summary>
    internal sealed record Node(string Key, McObjectId Native, string Name, string Expression, double? Value, McObjectId Host, bool User);
    /// <summary>One planned change in dependency order; Before is null for a created variable.</summary>
    internal sealed record Change(Node? Before, Node After);

    internal static void Need(bool ok, string code, string message, object? details = null)
    { if (!ok) throw new DomainException(code, message, false, details); }

    internal static DocumentVariablesManager Manager(DocumentState state)
        => ModelProfileDiscovery.DrawingDocument(state).GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.eSketch);

    /// <summary>The variables manager of the document of the body the handles name (that body's design variables), else the drawing's.</summary>
    internal static DocumentVariablesManager Manager(DocumentState state, string[] handles)
    {
        if (handles is not [var handle]) return Manager(state);
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        return ModelProfileDiscovery.OwnerDocument(ModelProfileDiscovery.Body(handle, state, tx), state)
            .GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.eSketch);
    }

    internal static Dictionary<string, Node> Graph(DocumentVariablesManager m, Action cancel)
    {
        var ids = m.GetAllVariables() ?? throw new DomainException("VARIABLES_UNAVAILABLE", "The SDK did not return a variable inventory.");
        return ids.Select(id =>
        {
            cancel();
            var info = m.GetVariableInfo(id) ?? throw new DomainException("VARIABLES_UNAVAILABLE", "Variable metadata is unavailable.");
            return new Node(id.ToString(), id, info.Name, info.Expression, m.GetVariableValue(id, out var v) ? v : null, m.GetVariableHostObjectId(id), info.Type == VariableType.User);
        }).ToDictionary(n => n.Key, StringComparer.OrdinalIgnoreCase);
    }

    internal static Node Find(Dictionary<string, Node> graph, string? id)
        => id is not null && graph.TryGetValue(id, out var n) ? n : throw new DomainException("OBJECT_NOT_FOUND", "No document variable has this id.", false, new { variable_id = id });

    /// <summary>The identifiers an expression names.</summary>
    internal static string[] Refs(string expression) => Regex.Matches(expression, @"[A-Za-z_]\w*").Select(x => x.Value).ToArray();

    internal static void Stale(Node node, string? expected, string current)
    {
        if (expected is not null && expected != current)
            throw new DomainException("STALE_PARAMETER", "The variable changed since it was read; read get_model_variables again.", true, new { variable_id = node.Key, current });
    }

    /// <summary>A new name: an identifier no other variable has, and no number or constant (it must not evaluate alone).</summary>
    internal static void CheckName(DocumentVariablesManager m, Dictionary<string, Node> graph, string? name, string self)
    {
        Need(name is not null && Regex.IsMatch(name, @"^[A-Za-z_]\w*$") && !m.EvaluateExpression(name, new Dictionary<string, double>(), out _),
            "INVALID_ARGUMENT", "A variable name is an identifier (a letter or _, then letters, digits or _) and not a constant.", new { name });
        Need(!graph.Values.Any(n => n.Key != self && n.Name.Equals(name, StringComparison.OrdinalIgnoreCase)), "NAME_CONFLICT", "Another variable has this name.", new { name });
    }

    /// <summary>
    /// Orders the edited graph so each variable follows those it names (INVALID_ARGUMENT on a cycle),
    /// then evaluates the edited variables and everything downstream of them (INVALID_ARGUMENT when an
    /// expression names an unknown variable or is malformed). Returns those, in that order.
    /// </summary>
    internal static Change[] Plan(Dictionary<string, Node> before, Dictionary<string, Node> after, IEnumerable<string> edited, DocumentVariablesManager m, Action cancel)
    {
        var byName = after.Values.GroupBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        Node[] Uses(Node n) => Refs(n.Expression).Select(r => byName.GetValueOrDefault(r)).OfType<Node>().Distinct().ToArray();
        var order = new List<Node>();
        var state = new Dictionary<string, int>();
        void Visit(Node n, Stack<string> path)
        {
            cancel();
            if (state.GetValueOrDefault(n.Key) == 2) return;
            Need(state.GetValueOrDefault(n.Key) == 0, "INVALID_ARGUMENT", "The expressions would form a cycle.", new { reason = "cycle", names = path.Reverse().Append(n.Name).ToArray() });
            state[n.Key] = 1; path.Push(n.Name);
            foreach (var u in Uses(n)) Visit(u, path);
            path.Pop(); state[n.Key] = 2; order.Add(n);
        }
        foreach (var n in after.Values) Visit(n, new());
        var dirty = edited.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var changes = new List<Change>();
        foreach (var n in order)
        {
            if (!dirty.Contains(n.Key) && !Uses(n).Any(u => dirty.Contains(u.Key))) { if (n.Value is { } v) values[n.Name] = v; continue; }
            dirty.Add(n.Key);
            Need(m.EvaluateExpression(n.Expression, values, out var value), "INVALID_ARGUMENT", "An expression names an unknown variable or is malformed.",
                new { reason = "expression", variable_id = n.Key, name = n.Name, expression = n.Expression });
            values[n.Name] = value;
            changes.Add(new(before.GetValueOrDefault(n.Key), n with { Value = value }));
        }
        // A distance or radius that drives a solid stays positive.
        foreach (var c in changes)
            Need(c.After.Value > 0 || c.After.Host.GetObject() switch
            {
                ExtrudeFeature e => e.DistanceParamVarID != c.After.Native,
                FilletFeature f => f.RadiusParamVarID != c.After.Native,
                ChamferFeature h => h.DistanceParamVarID != c.After.Native,
                _ => true
            }, "INVALID_ARGUMENT", "A feature's distance or radius must stay positive.", new { variable_id = c.After.Key, name = c.After.Name, value = c.After.Value });
        return changes.ToArray();
    }

    /// <summary>The bodies whose histories hold these hosts.</summary>
    internal static Mc3dSolid[] Bodies(IEnumerable<McObjectId> hosts)
        => hosts.Where(h => !h.IsNull).Select(h => h.GetObjectOfType<HistoryItem>()?.HostSolidID.GetObjectOfType<Mc3dSolid>()).OfType<Mc3dSolid>().Distinct().ToArray();

    /// <summary>Checks the stored expressions and values against the plan.</summary>
    internal static void Verify(DocumentVariablesManager m, IEnumerable<Change> changes)
    {
        foreach (var c in changes)
            Need(c.After.Native.IsNull || m.GetVariableInfo(c.After.Native)?.Expression == c.After.Expression && m.GetVariableValue(c.After.Native, out var v) && ModelParameterSnapshot.Near(v, c.After.Value!.Value),
                "MODEL_UPDATE_FAILED", "A variable does not hold its planned expression and value.", new { variable_id = c.After.Key });
    }

    /// <summary>Re-solves the sketches among the hosts of the changed variables and rebuilds their bodies; returns the bodies' handles.</summary>
    internal static string[] Rebuild(IEnumerable<Node> changed, DocumentState state, Action cancel)
    {
        var hosts = changed.Select(n => n.Host).Distinct().ToArray();
        foreach (var sketch in hosts.Select(h => h.GetObjectOfType<PlanarSketch>()).OfType<PlanarSketch>())
            Need(sketch.ApplyConstraints(true), "CONSTRAINT_SOLVE_FAILED", "A sketch does not satisfy its changed dimensions.", new { sketch_id = sketch.ID.ToString() });
        return Bodies(hosts).Select(body =>
        {
            using var tr = state.Document.Database.TransactionManager.StartTransaction();
            var id = ModelHistoryEditGuard.CurrentRepresentation(body, state, tr, cancel);
            Need(body.RebuildPart(), "MODEL_UPDATE_FAILED", "The body's history does not rebuild.", new { model_id = body.ID.ToString() });
            tr.Commit();
            return Validation.NormalizeHandle(id.Handle.ToString());
        }).ToArray();
    }

    internal static ModelParameterChange[] Report(IEnumerable<Change> changes, ISet<string> set) => changes.Select(c => new ModelParameterChange(
        c.After.Key, c.After.Name, c.Before?.Expression, c.After.Expression, c.Before?.Value, c.After.Value, set.Contains(c.After.Key) ? "set" : "recomputed",
        ModelProfileDiscovery.Id(c.After.Host))).ToArray();

    internal static Result Receipt(WriteJob job, DocumentState state, ReadContext context, string operationId, IEnumerable<string> bodies,
        ModelParameterChange[]? parameters, ModelUserVariableChange[]? users = null, ModelParameterNameChange[]? names = null)
        => Result.Ok(job.OriginalRequestId, new ModifiedEntities(operationId, "committed", false,
            bodies.Distinct().Select(h => new EntityRef(context.bridge_id, state.Id, h)).ToArray(), [], [], [], "single_command",
            parameter_name_changes: names, user_variable_changes: users, parameter_changes: parameters), context, []);

    /// <summary>
    /// Resolves the plan in a read transaction, then applies it under one undo point and commits;
    /// a failure after the undo point started is undone (rolled_back), one before it is not_started.
    /// </summary>
    internal static Result Run<T>(WriteJob job, DocumentState state, ReadContext context, JsonLog log, Func<Transaction, T> resolve, Func<T, Action<string>, Result> apply)
    {
        McUndoPoint? undo = null;
        var stage = "preparation";
        void Trace(string next) { stage = next; log.Write(job.Operation, job.OriginalRequestId, "model_variable_checkpoint", 0L, next, job.OperationId); }
        try
        {
            T plan;
            using (var read = state.Document.Database.TransactionManager.StartTransaction()) plan = resolve(read);
            job.CheckCancellation();
            undo = new McUndoPoint(false);
            undo.Start();
            Trace("undo_point_started");
            var result = apply(plan, Trace);
            Trace("native_commit");
            return ModelUndoStep.Commit(job, ref undo, result);
        }
        catch (Exception ex) { return ModelUndoStep.Fail(job, undo, ex, context, stage, "MODEL_UPDATE_FAILED", "The variable edit started and could not be undone; inspect the document before another write and do not repeat it with a new operation_id."); }
    }
}
