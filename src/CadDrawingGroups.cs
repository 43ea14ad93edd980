/*
 * Validates and applies drawing-group edits from a structure write request, and reports one
 * group's properties for reads. Resolve checks every group edit against the group dictionary and
 * turns member handles into object ids. Preflight runs Resolve alone so that a bad request is
 * rejected early. Execute runs Resolve again inside the write transaction and builds every plan
 * before any group is touched. It then deletes, creates or refills each group in request order and
 * verifies each result natively.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Drawing groups: their get_structure properties, and create_group, set_group_members and
/// delete_group. Members are entities of the drawing in any space; grouping does not change them,
/// so their layers may be locked.
/// </summary>
internal static class CadDrawingGroups
{
    public static object Read(Group group, string name, Database db, Transaction tr, Action cancel)
    {
        cancel();
        // Members are reported as raw handle strings, in the order the group holds them.
        return new { description = group.Description, selectable = group.Selectable, is_anonymous = group.IsAnonymous, members = group.GetAllEntityIds().Select(id => id.Handle.ToString()).ToArray() };
    }

    /// <summary>
    /// Returns true as soon as any operation is a group edit; the other operations do not affect
    /// the answer.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Any(edit => edit is DrawingGroupEdit);

    /// <summary>
    /// Turns each group edit into a plan with four parts: its position among the group edits, the
    /// edit itself, the existing group id (null for create_group) and the distinct member ids.
    /// Throws on the first edit that fails a check.
    /// </summary>
    static (int Index, DrawingGroupEdit Edit, ObjectId Group, ObjectId[] Members)[] Resolve(StructureWriteArguments args, Database db, Transaction tr, Action cancel)
    {
        var groups = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
        // The comparison ignores case, so "Doors" and "DOORS" in one request count as one group,
        // and the second of them is refused.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return CadEdits.Edits<DrawingGroupEdit>(args.Operations).Select((edit, index) =>
        {
            cancel();
            CadEdits.Need(names.Add(edit.Name), "A request edits each group once.", "INVALID_OPERATION_ORDER", new { name = edit.Name });
            bool create = edit.Operation == "create_group";
            // A new name must be non-blank and at most 255 characters long. It must contain none
            // of the listed characters and must not already be a key of the group dictionary.
            if (create)
                CadEdits.Need(!string.IsNullOrWhiteSpace(edit.Name) && edit.Name.Length <= 255 && edit.Name.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) < 0 && !groups.Contains(edit.Name), $"Group name \"{edit.Name}\" is invalid or already in use.", "NAME_COLLISION", new { name = edit.Name });
            else CadEdits.Need(groups.Contains(edit.Name), $"Group \"{edit.Name}\" does not exist.", "OBJECT_NOT_FOUND", new { name = edit.Name });
            // delete_group must carry zero handles; create_group and set_group_members need at
            // least one.
            CadEdits.Need(edit.Operation == "delete_group" ? edit.Handles.Length == 0 : edit.Handles.Length > 0, "create_group and set_group_members need handles; delete_group takes none.");
            // Each handle must name an entity owned directly by a layout's block record, so
            // entities inside other block records are refused. Distinct drops repeats, so the
            // handles [A, B, A] give two members.
            var members = edit.Handles.Select(handle => CadEdits.Entity<Entity>(db, tr, ObjectId.Null, handle, cancel, false))
                .Select(entity => { CadEdits.Need(tr.GetObject(entity.OwnerId, OpenMode.ForRead) is BlockTableRecord { IsLayout: true }, "Group members are top-level entities of Model or a paper layout.", "OUT_OF_SCOPE"); return entity.ObjectId; }).Distinct().ToArray();
            // An existing group is looked up by name here, so Execute gets its id without
            // searching again.
            return (index, edit, create ? ObjectId.Null : groups.GetAt(edit.Name), members);
        }).ToArray();
    }

    /// <summary>
    /// Runs validation only and discards the plans. A missing cancel callback becomes a no-op.
    /// </summary>
    internal static void Preflight(StructureWriteArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    internal static Result Execute(StructureWriteArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "drawing_groups", (db, tr, started) =>
        {
            // Resolving inside the write transaction rechecks names and members against the
            // drawing as this transaction sees it.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            // started is called only after every edit has resolved, so all validation errors come
            // before it.
            started();
            var groups = (DBDictionary)tr.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
            var changes = plans.Select(plan =>
            {
                job.CheckCancellation();
                var (index, edit, id, members) = plan;
                if (edit.Operation == "delete_group")
                {
                    // The dictionary entry is removed before the group object is erased; the check
                    // below confirms both steps.
                    groups.Remove(id);
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                    CadEdits.Need(!groups.Contains(edit.Name) && id.IsErased, "The group was not deleted.", "NATIVE_GEOMETRY_MISMATCH");
                    return new StructureChange(index, edit.Operation, CadEdits.Ref(args, id), "group", edit.Name);
                }
                Group group;
                // A new group is added to the dictionary first, which yields its id, and only then
                // registered with the transaction. A null description becomes an empty one.
                if (id.IsNull) { group = new Group { Description = edit.Description ?? "" }; id = groups.SetAt(edit.Name, group); tr.AddNewlyCreatedDBObject(group, true); }
                else { group = (Group)tr.GetObject(id, OpenMode.ForWrite); group.Clear(); if (edit.Description is not null) group.Description = edit.Description; }
                foreach (var member in members) group.Append(member);
                // The group must hold exactly the requested ids in request order, and the name
                // must still map to this group.
                CadEdits.Need(group.GetAllEntityIds().SequenceEqual(members) && groups.GetAt(edit.Name) == id, "The group did not keep the requested members.", "NATIVE_GEOMETRY_MISMATCH");
                // The flag marks a created group. The member count is the count after duplicates
                // were dropped.
                return new StructureChange(index, edit.Operation, CadEdits.Ref(args, id), "group", edit.Name, edit.Operation == "create_group", new { members = members.Length });
            }).ToArray();
            return CadEdits.Structure(args, changes);
        });
}
