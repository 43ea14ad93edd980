using System.Text.Json;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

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
            terminal_face_id = toFace ? ModelProfileDiscovery.Id(face) : null, terminal_face_current = toFace ? current : (bool?)null,
            complete = !toFace || current, distance_unit = "drawing_units"
        };
    }
    /// <summary>The requested end: blind (default), through_all, to_face or thin.</summary>
    internal static ExtrudeParamExtType Mode(JsonElement d) => (d.TryGetProperty("extent", out var e) ? e.GetString() : "blind") switch
    {
        "blind" => ExtrudeParamExtType.Blind, "through_all" => ExtrudeParamExtType.ThroughAll, "to_face" => ExtrudeParamExtType.ToFace, "thin" => ExtrudeParamExtType.Thin,
        _ => throw new DomainException("INVALID_ARGUMENT", "extent is blind, through_all, to_face or thin.", false)
    };

    internal static bool ReplacesFormulas(JsonElement d) => d.TryGetProperty("replace_formulas", out var r) && r.GetBoolean();

    static bool Driven(ExtrudeParamExtType mode) => mode is ExtrudeParamExtType.Blind or ExtrudeParamExtType.Thin;

    /// <summary>A driven end needs a finite positive distance; the taper (radians) stays below a right angle.</summary>
    internal static void Validate(ExtrudeFeature extrusion, JsonElement d)
    {
        var mode = Mode(d);
        if (Driven(mode) && !(d.GetProperty("distance").GetDouble() is var distance && double.IsFinite(distance) && distance > 0) ||
            d.GetProperty("taper_angle").GetDouble() is var taper && !(double.IsFinite(taper) && Math.Abs(taper) < Math.PI / 2))
            throw new DomainException("INVALID_ARGUMENT", "distance is a finite positive length and taper_angle a finite angle below a right angle.", false);
    }

    /// <summary>Sets the end, its distance and taper drivers (unless a formula keeps them) and the terminal face.</summary>
    internal static void Apply(ExtrudeFeature extrusion, JsonElement d, McObjectId face)
    {
        var mode = Mode(d);
        extrusion.Extent = mode;
        if (mode == ExtrudeParamExtType.ToFace) extrusion.TerminalFaceId = face;
        using var variables = extrusion.DbEntity.Document!.GetDocumentVariablesManager(default);
        void Drive(McObjectId variable, double value)
        {
            if (ModelNumericDriverEditor.RetainedExpression(extrusion, variable, value) is null &&
                !variables.SetVariableExpression(variable, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))
                throw new DomainException("MODEL_UPDATE_FAILED", "Native extrusion rejected a driver value.", false);
        }
        if (Driven(mode)) Drive(extrusion.DistanceParamVarID, d.GetProperty("distance").GetDouble());
        Drive(extrusion.TaperAngleParamVarID, d.GetProperty("taper_angle").GetDouble() * 180 / Math.PI);
    }

    internal static bool Verify(ExtrudeFeature extrusion, JsonElement d) => extrusion.Extent == Mode(d)
        && (!Driven(Mode(d)) || ModelParameterSnapshot.Near(extrusion.Distance, d.GetProperty("distance").GetDouble()))
        && ModelParameterSnapshot.Near(extrusion.Angle, d.GetProperty("taper_angle").GetDouble())
        && (Mode(d) != ExtrudeParamExtType.ToFace || !extrusion.TerminalFaceId.IsNull);
}
