/*
 * Checks that a requested spline is planar and in the target space with a usable height, then
 * extrudes it perpendicular to its plane into an ExtrudedSurface and checks the surface's area
 * against the spline's length times the height.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Surfaces from splines: the source must be a planar spline of the target space, and the result's area is checked.</summary>
internal static class CadCurveSplineCreator
{
    public static ObjectId Resolve(CurveSplineSpec spec, Database db, Transaction tr, ObjectId space, Action? cancel)
    {
        cancel?.Invoke();
        // Height may be negative, which extrudes the other way; zero and non-finite values are
        // refused.
        if (!double.IsFinite(spec.Height) || spec.Height == 0) throw new DomainException("INVALID_ARGUMENT", "height must be finite and non-zero.");
        return CurveSources.Open<Spline>(spec.SplineHandle, db, tr, space, s => s.IsPlanar, "The source is a planar spline.").ObjectId;
    }

    public static Entity Create(CurveSplineSpec spec, ObjectId source, Database db, Transaction tr, ObjectId space, Action cancel, List<string> documentation)
    {
        cancel();
        var spline = (Spline)tr.GetObject(source, OpenMode.ForRead);
        var points = Enumerable.Range(0, 17).Select(i => spline.GetPointAtParameter(spline.StartParam + (spline.EndParam - spline.StartParam) * i / 16)).ToArray();
        // The plane normal is the first cross product of chords from the first of 17 evenly spaced
        // sample points that is longer than 1e-9; when all samples are collinear it falls back to
        // the Z axis.
        var normal = points.Skip(1).SelectMany(b => points.Skip(2).Select(c => (b - points[0]).CrossProduct(c - points[0]))).FirstOrDefault(n => n.Length > 1e-9);
        var direction = (normal.Length > 0 ? normal.GetNormal() : Vector3d.ZAxis) * spec.Height;
        using var options = new SweepOptions();
        var surface = new ExtrudedSurface();
        try
        {
            surface.CreateExtrudedSurface(spline, direction, options);
            // Example: length 10 and height -3 expect an area of 30, with a tolerance of 1e-6 × 30
            // = 3e-5.
            var expected = spline.Length * Math.Abs(spec.Height);
            if (Math.Abs(surface.GetArea() - expected) > 1e-6 * Math.Max(1, expected))
                throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The surface does not span the spline by the requested height.");
            return surface;
        }
        catch { surface.Dispose(); throw; }
    }
}
