/*
 * Suppresses or restores one repeated element of a body's pattern; the source element (0, 0) and
 * indices outside the pattern's counts are refused. The part's rebuild drops or brings back that
 * element's copy of the sources in the body's solid.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelPatternElementWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelPatternElementEdit);

    static (Body, ModelPatternElementEdit, ArrayFeature) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        // The request must hold exactly one operation, and it must be a pattern element edit.
        Need(args.Operations is [ModelPatternElementEdit], "INVALID_ARGUMENT", "One pattern element edit per request.");
        var e = (ModelPatternElementEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        var pattern = Feature<ArrayFeature>(b, e.FeatureId, cancel);
        var (i, j) = (e.Index1, e.Index2);
        // The circular case accepts indices 1 to Size−1 with Index2 0. The rectangular case
        // accepts any cell of the SizeX × SizeY grid except the source (0, 0). For example, a 3×2
        // grid accepts (0, 1) and (2, 1) but refuses (0, 0) and (3, 0), and a circular Size 4
        // accepts 1 to 3.
        Need(pattern switch { CircularPatternFeature c => i > 0 && i < c.Size && j == 0, RectangularPatternFeature r => i >= 0 && j >= 0 && i < r.SizeX && j < r.SizeY && i + j > 0, _ => false },
            "INVALID_ARGUMENT", "The element is not a repeated element of this pattern.", new { index1 = i, index2 = j });
        return (b, e, pattern);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body, ModelPatternElementEdit E, ArrayFeature P) plan = default;
        // This reports whether the pattern's stored suppressed list holds the element.
        // Verification compares that with Suppressed, so a restore passes only when the pair is
        // gone from the list.
        bool Stored() => plan.P.GetSuppressedElementsIndices()!.Any(x => x.Index1 == plan.E.Index1 && x.Index2 == plan.E.Index2);
        // The first message code names the failure; the second is the change notice passed along
        // with a successful edit. The apply step returns the pattern's ID, which the receipt uses
        // as feature_id for its one element change.
        return Run(args, state, job, context, log, "MODEL_PATTERN_FAILED", "MODEL_PATTERN_ELEMENT_CHANGED: Review the pattern and the drawing views of this body.",
            tx => (plan = Resolve(args, state, tx, job.CheckCancellation)).Item1,
            _ => { Need(plan.P.SetElementSuppressed(new(plan.E.Index1, plan.E.Index2), plan.E.Suppressed), "MODEL_UPDATE_FAILED", "Native pattern rejected the element."); return plan.P.ID; },
            (_, _) => Need(Stored() == plan.E.Suppressed, "MODEL_UPDATE_FAILED", "Native pattern did not keep the element's state."),
            (_, id, body) => Receipt(args, body) with { pattern_element_changes = [new(0, body, id.ToString(), [plan.E.Index1, plan.E.Index2], plan.E.Suppressed)] });
    }
}
