/*
 * associative_array: turns the named entities into one rectangular associative array, or, when
 * the one handle names an array already, gives that array a new grid. The sources move into the
 * array's source block; the array is evaluated and its items counted against rows × columns.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadAssociativeArray
{
    /// <summary>
    /// True when any edit of the batch is an associative array, even if the others are not.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is AssociativeArraySpec);

    /// <summary>Each edit with its existing array, or with the sources of a new one.</summary>
    static (AssociativeArraySpec Edit, AssocArray? Array, ObjectId[] Sources)[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var space = CadEdits.Space(args, db, tr);
        // The set spans all edits, so a handle named twice, in one edit or in two, fails the
        // distinct-source check.
        var used = new HashSet<ObjectId>();
        return CadEdits.Edits<AssociativeArraySpec>(args.Operations).Select(edit =>
        {
            // Counts are bounded per axis and in product: 1×1 is refused as a single item, 100×100
            // passes, and 20×1000 is refused at 20000.
            CadEdits.Need(edit.Rows is >= 1 and <= 1000 && edit.Columns is >= 1 and <= 1000 && edit.Rows * edit.Columns is >= 2 and <= 10000, "rows and columns must give between 2 and 10000 items.");
            // A spacing may be zero only along an axis with one item: 1 row by 5 columns passes
            // with a row spacing of 0.
            CadEdits.Need(double.IsFinite(edit.RowSpacing) && double.IsFinite(edit.ColumnSpacing) && (edit.Rows == 1 || Math.Abs(edit.RowSpacing) > 1e-9) && (edit.Columns == 1 || Math.Abs(edit.ColumnSpacing) > 1e-9),
                "Spacing must be finite and non-zero along every repeated direction, or the items coincide.", "DEGENERATE_GEOMETRY");
            var entities = edit.Handles.Select(handle => CadEdits.Entity<Entity>(db, tr, space, handle, cancel)).ToArray();
            CadEdits.Need(entities.Length > 0 && entities.All(entity => used.Add(entity.ObjectId)), "Each array needs its own distinct source entities.");
            // A lone existing array is given a new grid and contributes no sources; an array among
            // several handles is refused by the next check.
            if (entities is [AssocArray array]) return (edit, array, Array.Empty<ObjectId>());
            CadEdits.Need(entities.All(entity => entity is not (AssocArray or Viewport)), "An array cannot take arrays or viewports as sources.", "UNSUPPORTED_ENTITY_TYPE");
            return (edit, (AssocArray?)null, entities.Select(entity => entity.ObjectId).ToArray());
        }).ToArray();
    }

    /// <summary>
    /// Preflight only runs the checks and throws on the first failure; without a cancel callback it
    /// passes one that does nothing.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "associative_array", (db, tr, started) =>
        {
            // Resolve runs again inside the write transaction, and every one of its checks
            // finishes before started is called.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            List<ObjectId> modified = [], created = [];
            started();
            foreach (var (edit, existing, sources) in plans)
            {
                job.CheckCancellation();
                AssocArray array;
                if (existing is not null)
                {
                    array = (AssocArray)tr.GetObject(existing.ObjectId, OpenMode.ForWrite);
                    array.Rows = edit.Rows; array.Columns = edit.Columns; array.RowSpacing = edit.RowSpacing; array.ColumnSpacing = edit.ColumnSpacing;
                    // Evaluate regenerates the items after the grid change and before the count
                    // check below.
                    array.Evaluate();
                    modified.Add(array.ObjectId);
                }
                else
                {
                    // Sources are opened for write in this transaction before CreateRectangular
                    // takes them; the check below expects each of them to be erased afterwards.
                    foreach (var id in sources) tr.GetObject(id, OpenMode.ForWrite);
                    using var ids = new ObjectIdCollection(sources);
                    array = AssocArray.CreateRectangular(ids, edit.Rows, edit.Columns, edit.RowSpacing, edit.ColumnSpacing);
                    created.Add(array.ObjectId);
                }
                // For 3 rows by 4 columns the array must hold 12 items; an array given a new grid
                // has no sources, so only the count applies to it.
                CadEdits.Need(array.ItemIds.Length == edit.Rows * edit.Columns && sources.All(id => id.IsErased), "The array did not evaluate to rows × columns items.", "NATIVE_GEOMETRY_MISMATCH");
            }
            // Every source of every new array is reported as erased.
            return CadEdits.Modified(args, modified.Select(id => CadEdits.Ref(args, id))) with
            {
                created = created.Select(id => CadEdits.Ref(args, id)).ToArray(),
                erased = plans.SelectMany(plan => plan.Sources).Select(id => CadEdits.Ref(args, id)).ToArray(),
            };
        });
}
