using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// set_model_sketch_support: puts the body's sketch SketchId on a planar face of the body (Kind "face",
/// Id its model_face_id, Token the face_token) or on a work plane (Kind "workplane", Id the datum id,
/// Token its datum_token). Flip turns the sketch over (its Y axis reversed); Geometry "preserve" keeps
/// the curves' sketch coordinates, so they move with the sketch.
/// </summary>
[WireType("set_model_sketch_support")]
internal sealed class ModelSketchSupportSpec(string kind, string id, string token, bool flip, string? sketchId, string geometry) : EditSpec
{
    public string Kind { get; } = kind;
    public string Id { get; } = id;
    public string Token { get; } = token;
    public bool Flip { get; } = flip;
    public string? SketchId { get; } = sketchId;
    public string Geometry { get; } = geometry;
}
