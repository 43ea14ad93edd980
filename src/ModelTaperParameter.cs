using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>Recognises a taper-angle variable of an extrusion or sweep and reads the angle the feature holds.</summary>
internal static class ModelTaperParameter
{
    internal sealed record Taper(string Role, double Degrees);

    /// <summary>Null when the host is no extrusion or sweep of this document or the variable is not its taper.</summary>
    internal static Taper? Observe(McObjectId host, McObjectId variable, McDocument document, Action cancel)
    {
        cancel();
        var item = host.GetObjectOfType<HistoryItem>();
        if (item is null || variable.IsNull || item.DbEntity.Document?.ID != document.ID) return null;
        static double Degrees(double radians) => radians * 180 / Math.PI;
        return item switch
        {
            ExtrudeFeature e when e.TaperAngleParamVarID == variable => new("extrusion_taper_angle", Degrees(e.Angle)),
            ExtrudeFeature e when e.TaperAngle2ParamVarID == variable => new("extrusion_taper_angle2", Degrees(e.Angle2)),
            ExtrudeAlongPathFeature s when s.TaperAngleParamVarID == variable => new("sweep_taper_angle", Degrees(s.Angle)),
            _ => null
        };
    }
}
