using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// Proves a loft is ruled: halfway between two neighbouring sections its cross-section has the
/// mean of their radii, as a straight-sided frustum does, within one percent of the area.
/// </summary>
internal static class RuledLoftVerifier
{
    public static void Verify(Solid3d solid, LoftedSolidSpec.Section[] sections)
    {
        for (int i = 1; i < sections.Length; i++)
        {
            var (a, b) = (sections[i - 1], sections[i]);
            var middle = new Point3d((a.Center.X + b.Center.X) / 2, (a.Center.Y + b.Center.Y) / 2, (a.Center.Z + b.Center.Z) / 2);
            using var plane = new Plane(middle, Vector3d.ZAxis);
            using var region = solid.GetSection(plane);
            var (origin, x, y) = (middle, Vector3d.XAxis, Vector3d.YAxis);
            double expected = Math.PI * Math.Pow((a.Radius + b.Radius) / 2, 2);
            if (region is null || region.IsNull || Math.Abs(region.AreaProperties(ref origin, ref x, ref y).Area - expected) > expected * 0.01)
                throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The loft is not ruled between neighbouring sections.", false, new { section_index = i });
        }
    }
}
