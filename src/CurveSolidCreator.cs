/*
 * Builds native geometry from specs: a helix from its dimensions, and a pipe solid by sweeping a
 * circle along an existing path curve. For a pipe, Resolve is called first to check the radius and
 * find the path, and the ids it returns are then passed to Create, which reads that path inside
 * the same transaction.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Helices, and pipe solids swept along path curves.</summary>
internal static class CurveSolidCreator
{
    public static Helix Create(HelixSpec spec)
    {
        // Leaving out the top radius gives a cylindrical helix.
        var top = spec.TopRadius ?? spec.BaseRadius;
        // The checks are negated comparisons, so a NaN value fails each of them.
        if (!(spec.BaseRadius > 0) || !(top >= 0) || !(spec.Turns > 0) || !double.IsFinite(spec.Height))
            throw new DomainException("INVALID_ARGUMENT", "A helix needs a positive base radius and turns, a top radius of zero or more and a finite height.");
        var center = new Point3d(spec.BaseCenter.X, spec.BaseCenter.Y, spec.BaseCenter.Z);
        // The start point sits on the world X direction from the base center, at the base radius.
        var helix = new Helix { TopRadius = top, Turns = spec.Turns, Twist = !spec.Clockwise, StartPoint = center + Vector3d.XAxis * spec.BaseRadius };
        // The axis runs from the base center along world Z by Height.
        helix.SetAxisPoint(center, center + Vector3d.ZAxis * spec.Height);
        return helix;
    }

    public static ObjectId[] Resolve(CurveSolidSpec spec, Database db, Transaction tr, ObjectId space, Action? cancel)
    {
        cancel?.Invoke();
        // NaN fails the first comparison and an infinite radius fails the second.
        if (!(spec.Radius > 0) || !double.IsFinite(spec.Radius)) throw new DomainException("INVALID_ARGUMENT", "radius must be positive.");
        // Xlines are refused as unbounded, and a path no longer than a millionth of the radius
        // counts as zero length; the single id is returned as an array.
        return [CurveSources.Open<Curve>(spec.PathHandle, db, tr, space, c => c is not Xline && c.Length > spec.Radius * 1e-6, "A path is a bounded curve of non-zero length.").ObjectId];
    }

    /// <summary>The circle starts square to the path at its start point; the path is not changed.</summary>
    public static Solid3d Create(CurveSolidSpec spec, ObjectId[] sources, Transaction tr, Action cancel, List<string> documentation)
    {
        cancel();
        var path = (Curve)tr.GetObject(sources[0], OpenMode.ForRead);
        var start = path.GetPointAtParameter(path.StartParam);
        // The start tangent is approximated by the chord to a point one millionth of the way along
        // the parameter range.
        var tangent = path.GetPointAtParameter(path.StartParam + (path.EndParam - path.StartParam) * 1e-6) - start;
        using var circle = new Circle(start, tangent.GetNormal(), spec.Radius);
        // The sweep is run on a clone, so the path entity in the drawing is left unchanged.
        using var pathCopy = (Curve)path.Clone();
        using var options = new SweepOptions();
        // If the sweep or the volume check throws, the body is disposed; on success the caller
        // owns it.
        var body = new Solid3d();
        try
        {
            body.CreateSweptSolid(circle, pathCopy, options);
            if (body.IsNull || !(body.MassProperties.Volume > 0)) throw new DomainException("EMPTY_SOLID_RESULT", "The sweep gave no solid.");
            return body;
        }
        catch { body.Dispose(); throw; }
    }
}
