using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Sweep inputs: path curves by handle, and the taper angle (radians) with its driver.</summary>
internal static class ModelSweepFactory
{
    /// <summary>Each handle must name a live curve of Model space; its MultiCAD id, in order.</summary>
    internal static McObjectId[] ResolvePaths(string[] handles, DocumentState state, Transaction tx)
    {
        if (handles.Length == 0) throw new DomainException("INVALID_ARGUMENT", "A path needs at least one curve.", false);
        var space = CadWriteSpace.Resolve(state.Document.Database, tx, "model");
        var document = ModelProfileDiscovery.DrawingDocument(state);
        return handles.Select(handle =>
        {
            var id = CadStructureWriter.Find(state.Document.Database, handle);
            if (tx.GetObject(id, OpenMode.ForRead) is not Curve curve || curve.OwnerId != space)
                throw new DomainException("INVALID_ARGUMENT", "A path handle must name a Model space curve.", false, new { handle });
            return McObjectId.FromHandle(id.Handle.Value, document.ID);
        }).ToArray();
    }

    internal static void ValidateTaper(ExtrudeAlongPathFeature sweep, double angle, bool replacesFormulas)
    {
        if (!double.IsFinite(angle) || Math.Abs(angle) >= Math.PI / 2)
            throw new DomainException("INVALID_ARGUMENT", "taper_angle is a finite angle in radians below a right angle.", false);
        if (!replacesFormulas && ModelNumericDriverEditor.IsFormula(ModelNumericDriverEditor.Expression(sweep, sweep.TaperAngleParamVarID))
            && ModelNumericDriverEditor.RetainedExpression(sweep, sweep.TaperAngleParamVarID, angle * 180 / Math.PI) is null)
            throw new DomainException("MODEL_STATE_UNAVAILABLE", "The taper is driven by a formula; set replace_formulas to replace it.", false);
    }

    /// <summary>Sets the taper unless a formula drives it to that value already and may not be replaced.</summary>
    internal static void SetTaper(ExtrudeAlongPathFeature sweep, double angle, bool replaceFormulas)
    {
        if (replaceFormulas || ModelNumericDriverEditor.RetainedExpression(sweep, sweep.TaperAngleParamVarID, angle * 180 / Math.PI) is null) sweep.Angle = angle;
    }
}
