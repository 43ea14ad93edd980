using System.Text.Json;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// A sketch frame bound to two straight body edges: its origin at the origin edge, its X axis along
/// the axis edge; the sketch keeps its normal, so the axis edge must run parallel to its plane.
/// </summary>
internal static class ModelSketchFrame
{
    internal static void Preflight(PlanarSketch sketch, McObjectId originEdge, McObjectId axisEdge, JsonElement d)
    {
        if (Service.GetFEVGeometry(originEdge)?.LineSeg is null || Service.GetFEVGeometry(axisEdge)?.LineSeg is not { } axis)
            throw new DomainException("INVALID_ARGUMENT", "Frame edges must be straight.", false);
        using var plane = sketch.Plane;
        if (Math.Abs((axis.EndPoint - axis.StartPoint).GetNormal().DotProduct(plane.Normal)) > 1e-9)
            throw new DomainException("INVALID_GEOMETRY", "The axis edge must run parallel to the sketch plane.", false);
    }

    internal static void Apply(PlanarSketch sketch, McObjectId originEdge, McObjectId axisEdge, JsonElement d, HashSet<McObjectId> createdDatums)
    {
        Preflight(sketch, originEdge, axisEdge, d);
        if (!sketch.SetPlane(originEdge, axisEdge)) throw new DomainException("MODEL_UPDATE_FAILED", "The sketch refused the frame edges.", false);
    }
}
