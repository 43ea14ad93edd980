using System.Text.Json;
using Multicad;
using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>The extent of an extrusion: how each side ends (blind, through_all, to_face, thin), its distances and its terminal face.</summary>
internal static class ModelExtrusionExtentEditor
{
    /// <summary>An enum value in the wire's snake_case (ThroughAll → through_all).</summary>
    internal static string Name(Enum value) => JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());

    /// <summary>
    /// Reads the extent as set_model_extrusion_extent names it. Distances are given only where the
    /// side is driven by a distance (blind or thin); a to_face end reports its face and whether that
    /// face still resolves to geometry, and complete is false when it does not.
    /// </summary>
    internal static object Read(ExtrudeFeature extrusion)
    {
        static double? Driven(ExtrudeParamExtType extent, double value) =>
            extent is ExtrudeParamExtType.Blind or ExtrudeParamExtType.Thin && double.IsFinite(value) ? value : null;
        var face = extrusion.TerminalFaceId;
        var toFace = extrusion.Extent == ExtrudeParamExtType.ToFace || extrusion.Extent2 == ExtrudeParamExtType.ToFace;
        var current = !face.IsNull && face.IsFace && Service.GetFEVGeometry(face) is not null;
        return new
        {
            kind = "extrusion_extent", feature_id = extrusion.ID.ToString(), extent = Name(extrusion.Extent), extent2 = Name(extrusion.Extent2),
            direction = Name(extrusion.Direction), distance = Driven(extrusion.Extent, extrusion.Distance), distance2 = Driven(extrusion.Extent2, extrusion.Distance2),
            terminal_face_id = toFace ? ModelProfileDiscovery348.Id(face) : null, terminal_face_current = toFace ? current : (bool?)null,
            complete = !toFace || current, distance_unit = "drawing_units"
        };
    }
}
