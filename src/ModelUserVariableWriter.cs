/*
 * Creates, sets and deletes user variables of the drawing; one is made in the document of the body
 * the edit names, when it names one. Preflight applies the batch in order to
 * the variable graph: a new name must be free, a set or delete must name a user variable, a deleted
 * one must be named by no expression, and the plan must have no cycle or unknown name. Execute
 * creates and sets in dependency order, deletes last, checks the values against the plan and
 * rebuilds the bodies whose parameters were recomputed.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Node = NanoCADBridge.ModelVariableEdit.Node;

namespace NanoCADBridge;

/// <summary>
/// Resolve copies the current variable graph into a case-insensitive dictionary and applies the
/// edits to that copy in order, so each edit sees the ones before it. Preflight calls Resolve only
/// for its checks. Execute resolves again under ModelVariableEdit.Run, then writes the planned
/// changes through one manager, except that each new variable is added through a manager built from
/// its own edit's Handles. After the writes it replaces placeholder keys with real ids, verifies
/// the result, rebuilds the bodies, and reports each edit as well as the variables that changed
/// without being edited.
/// </summary>
internal static class ModelUserVariableWriter
{
    /// <summary>
    /// Targets pairs each edit's index with its node as that edit left it. Deleted holds the
    /// removed nodes, and Changes is what ModelVariableEdit.Plan derives from the graph before and
    /// after the edits.
    /// </summary>
    sealed record Plan(ModelUserVariableSpec[] Edits, (int Index, Node Node)[] Targets, Node[] Deleted, ModelVariableEdit.Change[] Changes);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(op => op is ModelUserVariableSpec);

    static Plan Resolve(ModifyArguments args, DocumentState state, Action cancel)
    {
        // A batch that mixes these edits with any other kind is rejected.
        ModelVariableEdit.Need(args.Operations.All(op => op is ModelUserVariableSpec), "INVALID_ARGUMENT", "User variable edits cannot share a batch with other edits.");
        var edits = args.Operations.Cast<ModelUserVariableSpec>().ToArray();
        using var m = ModelVariableEdit.Manager(state);
        var before = ModelVariableEdit.Graph(m, cancel);
        // before stays untouched so that Plan can compare the two graphs; every edit works on
        // after.
        var after = new Dictionary<string, Node>(before, StringComparer.OrdinalIgnoreCase);
        var targets = new List<(int Index, Node Node)>();
        var deleted = new List<Node>();
        for (var i = 0; i < edits.Length; i++)
        {
            var edit = edits[i];
            if (edit.Operation == "create_model_user_variable")
            {
                // The name is checked against after, which already holds the earlier creates, sets
                // and deletes of this batch.
                ModelVariableEdit.CheckName(m, after, edit.Name, "");
                ModelVariableEdit.Need(edit.Expression is not null, "INVALID_ARGUMENT", "A new user variable needs an expression.", new { index = i });
                // A new node's key is "new:" followed by the edit's index, so the third edit gets
                // "new:2". Execute parses the digits after the four-character prefix to find that
                // edit again. The expression is stored trimmed.
                targets.Add((i, after[$"new:{i}"] = new($"new:{i}", default, edit.Name!, edit.Expression!.Trim(), null, default, true)));
                continue;
            }
            // The lookup is made in after, so a variable deleted earlier in the batch is no longer
            // there to be found.
            var node = ModelVariableEdit.Find(after, edit.VariableId);
            ModelVariableEdit.Need(node.User, "OUT_OF_SCOPE", "Only user variables are edited here; set a feature parameter with set_model_parameter.", new { index = i, variable_id = node.Key });
            // The expected expression is compared with the node in after, so it must match what an
            // earlier set in the same batch wrote.
            ModelVariableEdit.Stale(node, edit.ExpectedExpression, node.Expression);
            // A deleted node leaves the graph but stays among the targets so that its edit still
            // gets a receipt entry.
            if (edit.Operation == "delete_model_user_variable") { after.Remove(node.Key); deleted.Add(node); targets.Add((i, node)); continue; }
            ModelVariableEdit.Need(edit.Expression is not null, "INVALID_ARGUMENT", "set_model_user_variable needs an expression.", new { index = i });
            // A set replaces the node in after with a copy holding the trimmed expression.
            targets.Add((i, after[node.Key] = node with { Expression = edit.Expression!.Trim() }));
        }
        // Names are compared case-insensitively against the final expressions. A reference removed
        // earlier in the batch therefore no longer blocks a delete, while one added by a later set
        // still does.
        foreach (var gone in deleted)
            ModelVariableEdit.Need(!after.Values.Any(n => ModelVariableEdit.Refs(n.Expression).Contains(gone.Name, StringComparer.OrdinalIgnoreCase)), "PRECONDITION_FAILED",
                "Another expression names the variable; change it first.", new { variable_id = gone.Key, name = gone.Name });
        // Deleted keys are filtered out, so Plan receives only the targets still in the graph.
        var changes = ModelVariableEdit.Plan(before, after, targets.Select(t => t.Node.Key).Where(after.ContainsKey), m, cancel);
        return new(edits, targets.ToArray(), deleted.ToArray(), changes);
    }

    /// <summary>
    /// The plan is discarded here; a null cancel becomes a no-op.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
        => Resolve(args, state, cancel ?? (() => { }));

    /// <summary>
    /// The plan is built again with job.CheckCancellation, so it reflects the state at execution
    /// rather than at preflight.
    /// </summary>
    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelVariableEdit.Run(job, state, context, log, _ => Resolve(args, state, job.CheckCancellation), (plan, trace) =>
        {
            using var m = ModelVariableEdit.Manager(state);
            var created = new Dictionary<string, Multicad.McObjectId>();
            foreach (var c in plan.Changes)
            {
                // A change with no Before is a create. Its key gives back the edit index, and that
                // edit's Handles choose the manager that owns the new variable.
                if (c.Before is null) { using var owner = ModelVariableEdit.Manager(state, plan.Edits[int.Parse(c.After.Key[4..])].Handles); created[c.After.Key] = owner.AddVariable(c.After.Name, c.After.Expression); }
                else if (c.Before.Expression != c.After.Expression)
                    ModelVariableEdit.Need(m.SetVariableExpression(c.After.Native, c.After.Expression), "MODEL_UPDATE_FAILED", "The expression was not accepted.", new { variable_id = c.After.Key });
                // Only creates are checked here, and a Null id returned by AddVariable fails the
                // edit.
                ModelVariableEdit.Need(c.Before is not null || !created[c.After.Key].IsNull, "MODEL_UPDATE_FAILED", "The user variable was not created.", new { name = c.After.Name });
            }
            // Removals run only after every create and set has been written.
            foreach (var gone in plan.Deleted)
                ModelVariableEdit.Need(m.RemoveVariable(gone.Native), "MODEL_UPDATE_FAILED", "The user variable was not deleted.", new { variable_id = gone.Key });
            // Placeholder keys are replaced by the created ids, so Verify and Rebuild see the real
            // variables.
            var changes = plan.Changes.Select(c => c.Before is null ? c with { After = c.After with { Key = created[c.After.Key].ToString(), Native = created[c.After.Key] } } : c).ToArray();
            ModelVariableEdit.Verify(m, changes);
            // A delete counts as done only when GetVariableInfo returns null for the removed
            // variable.
            ModelVariableEdit.Need(plan.Deleted.All(d => m.GetVariableInfo(d.Native) is null), "MODEL_UPDATE_FAILED", "A deleted user variable is still there.");
            trace("variables_written");
            var bodies = ModelVariableEdit.Rebuild(changes.Select(c => c.After), state, job.CheckCancellation);
            trace("bodies_rebuilt");
            // Key maps a placeholder to the created id's text and leaves every other key as it is.
            string Key(Node n) => created.TryGetValue(n.Key, out var id) ? id.ToString() : n.Key;
            // The last change for a target gives its written node, with its value; a target with
            // no change falls back to its planned node. The change word is the first token of the
            // operation, so "set_model_user_variable" gives "set".
            var users = plan.Targets.Select(t => (t.Index, Now: changes.LastOrDefault(c => c.After.Key == Key(t.Node))?.After ?? t.Node))
                .Select(t => new ModelUserVariableChange(t.Index, Key(t.Now), t.Now.Name, t.Now.Expression, t.Now.Value, plan.Edits[t.Index].Operation.Split('_')[0])).ToArray();
            var edited = plan.Targets.Select(t => Key(t.Node)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Report receives only changes to variables no edit targeted, together with the set of
            // edited keys.
            return ModelVariableEdit.Receipt(job, state, context, args.OperationId, bodies,
                ModelVariableEdit.Report(changes.Where(c => !edited.Contains(c.After.Key)), edited), users);
        });
}
