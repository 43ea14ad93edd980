/*
 * Compares two sketch plane definitions vector by vector, reusing one per-coordinate check for the
 * origin and both axes.
 */
namespace NanoCADBridge;

internal static class ModelSketchSupportRecoveryFrame
{
    internal static bool Same(NanoCAD.Contracts.SketchPlaneSpec a, NanoCAD.Contracts.SketchPlaneSpec b)
    {
        return SamePoint(a.Origin,b.Origin) && SamePoint(a.XAxis,b.XAxis) && SamePoint(a.YAxis,b.YAxis);
    }

    /// <summary>
    /// Axes are passed here too, so direction vectors are compared component by component, just
    /// like points.
    /// </summary>
    internal static bool SamePoint(NanoCAD.Contracts.Point3 x,NanoCAD.Contracts.Point3 y)
    {
        return ModelParameterSnapshot.Near(x.X,y.X) && ModelParameterSnapshot.Near(x.Y,y.Y) && ModelParameterSnapshot.Near(x.Z,y.Z);
    }
}
