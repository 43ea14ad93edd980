/*
 * set_model_parameter by expression. Unscoped (the expression plan): ParameterId of the Handle
 * body's history gets Expression. Scoped (the multi-expression): each of Expressions sets a
 * parameter of one of the ScopeHandles bodies, and every body the change reaches must be one of
 * them. Preflight plans the whole parameter graph (no cycle, every name known, new values computed
 * in dependency order); Execute sets the expressions in that order, checks the values against the
 * plan and rebuilds the bodies. The receipt's parameter_changes is the plan.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Assignment = NanoCADBridge.ModelParameterArguments.Assignment;
using Change = NanoCADBridge.ModelVariableEdit.Change;

namespace NanoCADBridge;

internal static class ModelParameterGraphWriter
{
    static Change[] Resolve(ModelParameterArguments args, DocumentState state, Transaction tx, Action cancel, bool scoped) => scoped
        ? Resolve(args.Expressions, args.ScopeHandles!, true, state, tx, cancel)
        : Resolve(args.Expression is { } e ? [new(args.ParameterId ?? "", e, args.ExpectedExpression)] : null, [args.Handle ?? ""], false, state, tx, cancel);

    /// <summary>Plans the assignments; each parameter must belong to a feature of the handles' bodies (OUT_OF_SCOPE), and when confined so must every changed one.</summary>
    internal static Change[] Resolve(Assignment[]? assignments, string[] handles, bool confined, DocumentState state, Transaction tx, Action cancel)
    {
        ModelVariableEdit.Need(assignments is { Length: > 0 } && assignments.All(a => a?.Expression is not null) && handles.Length > 0, "INVALID_ARGUMENT",
            "set_model_parameter needs a body handle, a parameter id and an expression (or scope_handles and expressions).");
        var bodies = handles.Select(h => ModelProfileDiscovery.Body(h, state, tx).ID).ToHashSet();
        using var m = ModelVariableEdit.Manager(state);
        var before = ModelVariableEdit.Graph(m, cancel);
        var after = new Dictionary<string, ModelVariableEdit.Node>(before, StringComparer.OrdinalIgnoreCase);
        foreach (var a in assignments!)
        {
            var node = ModelVariableEdit.Find(before, a.ParameterId);
            ModelVariableEdit.Need(ModelVariableEdit.Bodies([node.Host]) is [var body] && bodies.Contains(body.ID), "OUT_OF_SCOPE",
                "The variable is no parameter of the requested bodies' features.", new { variable_id = node.Key });
            ModelVariableEdit.Need(after[node.Key] == node, "INVALID_ARGUMENT", "A parameter is set twice.", new { variable_id = node.Key });
            ModelVariableEdit.Stale(node, a.ExpectedExpression, node.Expression);
            after[node.Key] = node with { Expression = a.Expression.Trim() };
        }
        var changes = ModelVariableEdit.Plan(before, after, assignments.Select(a => after[a.ParameterId].Key), m, cancel);
        if (confined)
            foreach (var c in changes)
                ModelVariableEdit.Need(ModelVariableEdit.Bodies([c.After.Host]).All(b => bodies.Contains(b.ID)), "OUT_OF_SCOPE",
                    "The change reaches a body outside scope_handles.", new { variable_id = c.After.Key, host_object_id = c.After.Host.ToString() });
        return changes;
    }

    internal static void Preflight(ModelParameterArguments args, DocumentState state, Transaction tx, Action? cancel, bool scoped)
        => Resolve(args, state, tx, cancel ?? (() => { }), scoped);

    internal static Result Execute(ModelParameterArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log, bool scoped)
        => Execute(args.OperationId, state, job, context, log, tx => Resolve(args, state, tx, job.CheckCancellation, scoped));

    /// <summary>Sets the planned expressions in dependency order, verifies them and rebuilds the bodies.</summary>
    internal static Result Execute(string operationId, DocumentState state, WriteJob job, ReadContext context, JsonLog log, Func<Transaction, Change[]> resolve)
        => ModelVariableEdit.Run(job, state, context, log, resolve, (changes, trace) =>
        {
            using var m = ModelVariableEdit.Manager(state);
            var set = changes.Where(c => c.Before!.Expression != c.After.Expression).ToArray();
            foreach (var c in set)
                ModelVariableEdit.Need(m.SetVariableExpression(c.After.Native, c.After.Expression), "MODEL_UPDATE_FAILED", "The expression was not accepted.", new { variable_id = c.After.Key });
            ModelVariableEdit.Verify(m, changes);
            trace("expressions_set");
            var bodies = ModelVariableEdit.Rebuild(changes.Select(c => c.After), state, job.CheckCancellation);
            trace("bodies_rebuilt");
            return ModelVariableEdit.Receipt(job, state, context, operationId, bodies,
                ModelVariableEdit.Report(changes, set.Select(c => c.After.Key).ToHashSet()));
        });
}
