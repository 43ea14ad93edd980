namespace NanoCADBridge;

/// <summary>A solid extruded by Height along the normal of a closed planar curve or region of the drawing; the profile stays.</summary>
internal sealed class ProfileSolidSpec : EntitySpec
{
    public required string ProfileHandle { get; init; }
    public double Height { get; init; }
}
