using Multicad.Constants;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>The support of a part sketch: the face or work plane it lies on, and its plane frame.</summary>
internal static class ModelSketchSupport
{
    /// <summary>
    /// Sketch parameters of a history node: the support id and kind (face, work_plane, none or other),
    /// whether the support is current (a face that still resolves to a plane, a work plane that is not
    /// erased), the sketch frame in WCS and its number of elements.
    /// </summary>
    internal static object Read(PlanarSketch sketch)
    {
        var support = sketch.PlanarEntityID;
        var datum = support.GetObjectOfType<WorkPlane>();
        var kind = support.IsNull ? "none" : support.IsFace ? "face" : datum is not null ? "work_plane" : "other";
        using var plane = sketch.Plane;
        static double[] V(double x, double y, double z) => [x, y, z];
        return new
        {
            kind = "sketch", sketch_id = sketch.ID.ToString(), support_id = ModelProfileDiscovery.Id(support), support_kind = kind,
            support_current = kind switch { "face" => Service.GetFEVGeometry(support)?.Plane is not null, "work_plane" => datum!.Status != McItemStatus.Erased, "none" => true, _ => false },
            origin = V(plane.Origin.X, plane.Origin.Y, plane.Origin.Z), x_axis = V(plane.DirU.X, plane.DirU.Y, plane.DirU.Z),
            y_axis = V(plane.DirV.X, plane.DirV.Y, plane.DirV.Z), normal = V(plane.Normal.X, plane.Normal.Y, plane.Normal.Z),
            element_count = sketch.GetContainingObjects(true, false, false).Count
        };
    }
    /// <summary>Support changes run through the sketch support writer; this route refuses them.</summary>
    internal static void Apply(PlanarSketch sketch, System.Text.Json.JsonElement d, HashSet<Multicad.McObjectId> createdDatums) =>
        throw new NanoCAD.Contracts.DomainException("UNSUPPORTED_OPERATION", "Change a sketch's support with set_model_sketch_support's own writer.", false);

    internal static bool Verify(PlanarSketch sketch, System.Text.Json.JsonElement d) => false;
}
