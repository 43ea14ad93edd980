using System.Text.Json;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A sketch frame set from two straight body edges (origin edge, axis edge); the stand-in has no frame binding yet, so it is refused.</summary>
internal static class ModelSketchFrame
{
    internal static void Preflight(PlanarSketch sketch, McObjectId originEdge, McObjectId axisEdge, JsonElement d)
    {
        if (Service.GetFEVGeometry(originEdge)?.LineSeg is null || Service.GetFEVGeometry(axisEdge)?.LineSeg is null)
            throw new DomainException("INVALID_ARGUMENT", "Frame edges must be straight.", false);
        throw new DomainException("UNSUPPORTED_OPERATION", "Binding a sketch frame to body edges is not available.", false);
    }

    internal static void Apply(PlanarSketch sketch, McObjectId originEdge, McObjectId axisEdge, JsonElement d, HashSet<McObjectId> createdDatums) =>
        Preflight(sketch, originEdge, axisEdge, d);
}
