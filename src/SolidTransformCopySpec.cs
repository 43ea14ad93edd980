using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A moved, rotated or mirrored copy of an existing solid.</summary>
internal sealed class SolidTransformCopySpec : EntitySpec
{
    /// <summary>translation by Displacement; rotation by Angle about Direction through Origin; mirror across the plane through Origin with normal Direction.</summary>
    internal sealed record TransformSpec(string Kind, Point3? Displacement = null, double Angle = 0, Point3? Direction = null, Point3? Origin = null);
    public required string SourceHandle { get; init; }
    public required TransformSpec Transform { get; init; }
}
