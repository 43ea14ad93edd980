/*
 * Renames document variables (feature parameters and user variables alike). Preflight applies the
 * batch in order: each new name must be a free identifier and not a constant, and ExpectedName, when
 * given, the current name. Execute renames in order (the expressions that name a variable follow
 * it) and checks that every name is in place and no variable's value moved.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Node = NanoCADBridge.ModelVariableEdit.Node;

namespace NanoCADBridge;

internal static class ModelParameterNameWriter
{
    /// <summary>
    /// If any operation is a rename, the whole batch comes here, and Resolve then refuses a batch
    /// that mixes renames with other edits.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(op => op is ModelParameterNameSpec);

    static (Node Before, string Name)[] Resolve(ModifyArguments args, DocumentState state, Action cancel)
    {
        ModelVariableEdit.Need(args.Operations.All(op => op is ModelParameterNameSpec), "INVALID_ARGUMENT", "Parameter renames cannot share a batch with other edits.");
        using var m = ModelVariableEdit.Manager(state);
        var graph = ModelVariableEdit.Graph(m, cancel);
        // Renames are applied one after another to a working copy of the graph. So each CheckName
        // and ExpectedName test sees the names from earlier entries in the batch. For example,
        // renaming a variable to b and then b to c needs the second ExpectedName to be b.
        return args.Operations.Cast<ModelParameterNameSpec>().Select(edit =>
        {
            var node = ModelVariableEdit.Find(graph, edit.VariableId);
            if (edit.ExpectedName is not null && edit.ExpectedName != node.Name)
                throw new DomainException("STALE_PARAMETER", "The variable was renamed since it was read; read get_model_variables again.", true, new { variable_id = node.Key, current = node.Name });
            ModelVariableEdit.CheckName(m, graph, edit.Name, node.Key);
            graph[node.Key] = node with { Name = edit.Name! };
            // Before is the node as it stood before this entry, so it may already carry a name
            // given earlier in the same batch.
            return (node, edit.Name!);
        }).ToArray();
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null)
        => Resolve(args, state, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => ModelVariableEdit.Run(job, state, context, log, _ => Resolve(args, state, job.CheckCancellation), (plan, trace) =>
        {
            using var m = ModelVariableEdit.Manager(state);
            var before = ModelVariableEdit.Graph(m, job.CheckCancellation);
            // Before anything is renamed, this collects the hosts of each renamed variable and of
            // every variable depending on it. Those dependents' expressions follow the new name,
            // and their bodies go into the receipt.
            var touched = plan.SelectMany(p => (m.GetDependentOnVariables(p.Before.Native) ?? []).Prepend(p.Before.Native)).Select(v => m.GetVariableHostObjectId(v)).ToArray();
            var names = plan.Select((p, i) =>
            {
                // The old name is read from the live variable at the moment of renaming. A
                // variable renamed twice therefore reports its previous new name as old_name.
                var old = m.GetVariableInfo(p.Before.Native)!.Name;
                ModelVariableEdit.Need(m.RenameVariable(p.Before.Native, p.Name), "MODEL_UPDATE_FAILED", "The variable was not renamed.", new { index = i, variable_id = p.Before.Key });
                return new ModelParameterNameChange(i, p.Before.Key, old, p.Name);
            }).ToArray();
            var after = ModelVariableEdit.Graph(m, job.CheckCancellation);
            // When a variable is renamed more than once, the last requested name must be in place.
            // Every variable that existed before must keep exactly the same value, compared with
            // == rather than a tolerance.
            ModelVariableEdit.Need(plan.GroupBy(p => p.Before.Key).All(g => after[g.Key].Name == g.Last().Name) && before.Values.All(n => after[n.Key].Value == n.Value),
                "MODEL_UPDATE_FAILED", "The renames did not keep every variable's value.");
            trace("variables_renamed");
            // Renaming happens outside any transaction, so this new one is only used to look up
            // each touched body's current representation for its handle.
            using var tr = state.Document.Database.TransactionManager.StartTransaction();
            var bodies = ModelVariableEdit.Bodies(touched).Select(b => Validation.NormalizeHandle(ModelHistoryEditGuard.CurrentRepresentation(b, state, tr, job.CheckCancellation).Handle.ToString()));
            return ModelVariableEdit.Receipt(job, state, context, args.OperationId, bodies.ToArray(), null, names: names);
        });
}
