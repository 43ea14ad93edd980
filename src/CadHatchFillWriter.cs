/*
 * hatch_fill: gives hatches a predefined pattern (SOLID for a solid fill) at a scale and angle,
 * then evaluates them again over their unchanged loops. Resolve refuses malformed pattern names,
 * non-positive scales and hatches without a boundary.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadHatchFillWriter
{
    /// <summary>
    /// Handles is true when any operation of the batch is a HatchFillEdit.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is HatchFillEdit);

    /// <summary>
    /// Index is the position of the edit among the fill edits. Each hatch handle of that edit
    /// yields its own plan.
    /// </summary>
    static (int Index, HatchFillEdit Edit, Hatch Hatch)[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var space = CadEdits.Space(args, db, tr);
        return CadEdits.Edits<HatchFillEdit>(args.Operations).SelectMany((edit, index) =>
        {
            // The name allows 1 to 31 letters, digits, underscores or hyphens in any case.
            // "ansi31" passes and is stored upper-cased.
            CadEdits.Need(System.Text.RegularExpressions.Regex.IsMatch(edit.PatternName, "^[A-Za-z0-9_-]{1,31}$"), "pattern_name must name a predefined pattern, such as SOLID or ANSI31.");
            // The scale must lie above 1e-6 and at most 1e6: 0.5 passes, while 0, NaN and 1e7 are
            // refused.
            CadEdits.Need(double.IsFinite(edit.PatternScale) && edit.PatternScale > 1e-6 && edit.PatternScale <= 1e6, "pattern_scale must be positive and finite.");
            CadEdits.Need(double.IsFinite(edit.PatternAngle), "pattern_angle must be finite.");
            return edit.Handles.Select(handle =>
            {
                var hatch = CadEdits.Entity<Hatch>(db, tr, space, handle, cancel);
                // A hatch with zero loops is refused before anything is written.
                CadEdits.Need(hatch.NumberOfLoops > 0, "The hatch has no boundary loop to fill.", "INVALID_GEOMETRY", new { handle });
                return (index, edit, hatch);
            });
        }).ToArray();
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "hatch_fill", (db, tr, started) =>
        {
            // Resolving again under the write transaction repeats every check; started follows
            // only once all pass.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            foreach (var (_, edit, target) in plans)
            {
                job.CheckCancellation();
                var hatch = (Hatch)tr.GetObject(target.ObjectId, OpenMode.ForWrite);
                hatch.SetHatchPattern(HatchPatternType.PreDefined, edit.PatternName.ToUpperInvariant());
                // IsSolidFill is read after the pattern is set. SOLID then skips scale and angle,
                // both when writing and in the check below.
                bool solid = hatch.IsSolidFill;
                if (!solid) { hatch.PatternScale = edit.PatternScale; hatch.PatternAngle = edit.PatternAngle; }
                hatch.EvaluateHatch(true);
                // The name comparison ignores case, but scale and angle must match exactly.
                CadEdits.Need(hatch.PatternType == HatchPatternType.PreDefined && hatch.PatternName.Equals(edit.PatternName, StringComparison.OrdinalIgnoreCase)
                    && (solid || hatch.PatternScale == edit.PatternScale && hatch.PatternAngle == edit.PatternAngle), "The hatch did not keep the requested fill.", "NATIVE_HATCH_MISMATCH");
            }
            // Only the hatches are reported; their loops are left untouched.
            return CadEdits.Modified(args, plans.Select(plan => CadEdits.Ref(args, plan.Hatch.ObjectId)));
        });
}
