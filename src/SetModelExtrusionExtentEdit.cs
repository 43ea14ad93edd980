using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// set_model_extrusion_extent: extrusion FeatureId ends blind at Distance, through_all (a cut only) or
/// to_face at FaceId of the body (FaceToken its face_token); Direction, when given, is forward, reverse or
/// symmetric. ExtentToken is the extent_token of its extrusion_extents read.
/// </summary>
internal sealed class SetModelExtrusionExtentEdit : EditSpec
{
    public string FeatureId { get; init; } = "";
    public string ExtentToken { get; init; } = "";
    public string Extent { get; init; } = "";
    public double? Distance { get; init; }
    public string? Direction { get; init; }
    public string? FaceId { get; init; }
    public string? FaceToken { get; init; }
}
