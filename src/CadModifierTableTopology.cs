/*
 * CadModifier's table row and column edits, planned and applied by CadTableTopologyEditor: one
 * table per edit, checked against its token before anything is written.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static partial class CadModifier
{
    /// <summary>
    /// Without an entity, this needs one handle, an index of 0 or more, a count of at least 1 and a
    /// table token. Insert operations also need a finite positive size. insert_rows with values
    /// needs one value per inserted row, so a count of 3 needs three values.
    /// </summary>
    static partial void TopologyCheck(EditSpec op, Entity? entity, ref bool? ok)
    {
        if (op is not TableEditingSpec edit) return;
        // Bounds runs first against the actual table, and ok then only records whether the entity
        // is a Table.
        if (entity is Table table) CadTableLifecycleEditor.Bounds(table, edit);
        ok = entity is not null ? entity is Table
            : edit.Handles.Length == 1 && edit.Index >= 0 && edit.Count >= 1 && !string.IsNullOrEmpty(edit.TableToken)
              && (!edit.Operation.StartsWith("insert_", StringComparison.Ordinal) || edit.Size is > 0 && double.IsFinite(edit.Size.Value)
                  && (edit.Values is null || edit.Operation != "insert_rows" || edit.Values.Length == edit.Count));
    }

    static partial void PreviewTopology(ModifyArguments args, int index, Resolved resolved, Transaction tr, Action cancel)
    {
        if (args.Operations[index] is not TableEditingSpec edit) return;
        // The edit is checked against the source table in the read transaction, before any write.
        CadTableTopologyEditor.CheckSource((Table)tr.GetObject(resolved.Sources[edit.Handles[0]], OpenMode.ForRead), edit, tr, cancel);
    }

    static partial void ApplyTopology(ModifyArguments args, int index, Entity entity, EntityRef source,
        Transaction tr, Action cancel, List<string>? documentation, ref TableTopologyChange? change)
    {
        if (args.Operations[index] is not TableEditingSpec edit) return;
        // A null documentation list is replaced by a new list that is not kept, so any notes the
        // editor adds are dropped.
        change = CadTableTopologyEditor.Apply((Table)entity, edit, entity.Database, tr, cancel, index, source, documentation ?? new List<string>());
    }
}
