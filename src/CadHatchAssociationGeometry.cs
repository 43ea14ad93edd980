/*
 * Turns a loop's boundary curves into one ordered, closed chain of points and measures it in the
 * hatch plane as a Boundary of curve count, absolute area and bounding box. Measure is used on
 * source curves and, through Verify, on an evaluated hatch's own loop curves. Both sides are
 * therefore sampled, chained and compared the same way.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// The measured shape of hatch loops: each loop's curves chained end to end, sampled, and measured
/// in the hatch plane (enclosed area and box). Verify measures an evaluated hatch's own loops
/// against what was measured on its sources.
/// </summary>
internal static class CadHatchAssociationGeometry
{
    internal sealed record Boundary(int Loop, int Curves, double Area, double MinX, double MinY, double MaxX, double MaxY);

    /// <summary>The loop's points in order, or null when its curves do not chain into one closed loop.</summary>
    internal static List<Point3d>? Chain(IReadOnlyList<Curve> curves, double tolerance)
    {
        // Each curve gives 65 points at equal parameter steps, both ends included, so joined
        // curves repeat a shared endpoint that the chain then drops.
        List<Point3d> Sample(Curve c) => Enumerable.Range(0, 65).Select(i => c.PointAt(c.StartParam + (c.EndParam - c.StartParam) * i / 64)).ToList();
        // A lone curve counts only when it is closed, and its last sample repeats its first.
        if (curves.Count == 1) return curves[0].Closed ? Sample(curves[0]) : null;
        var left = curves.ToList(); var points = Sample(left[0]); left.RemoveAt(0);
        while (left.Count > 0)
        {
            // Takes the first remaining curve with either end within tolerance of the chain's
            // tail, whatever order the curves were given in.
            var next = left.FindIndex(c => c.StartPoint.DistanceTo(points[^1]) <= tolerance || c.EndPoint.DistanceTo(points[^1]) <= tolerance);
            if (next < 0) return null;
            // A curve met at its end is reversed so its samples run away from the tail, and its
            // first point is skipped as the duplicate joint.
            var part = Sample(left[next]); if (part[0].DistanceTo(points[^1]) > tolerance) part.Reverse();
            points.AddRange(part.Skip(1)); left.RemoveAt(next);
        }
        // Once every curve is joined, the chain must come back to its start; an open path returns
        // null.
        return points[0].DistanceTo(points[^1]) <= tolerance ? points : null;
    }

    internal static Boundary Measure(int loop, IReadOnlyList<Curve> curves, Vector3d normal, double tolerance)
    {
        var points = Chain(curves, tolerance) ?? throw new DomainException("UNSUPPORTED_HATCH_BOUNDARY", "Boundary curves must form closed loops, one closed curve or curves joined end to end.", false, new { loop });
        var toPlane = Matrix3d.WorldToPlane(normal);
        var local = points.Select(p => p.TransformBy(toPlane)).ToArray();
        double area = 0;
        // Shoelace sum over the closed polygon, in which the repeated closing point adds a zero
        // term. A unit square (0,0),(1,0),(1,1),(0,1) sums to 2, giving area 1, and the absolute
        // value ignores loop direction.
        for (int i = 0; i < local.Length; i++) { var (a, b) = (local[i], local[(i + 1) % local.Length]); area += a.X * b.Y - b.X * a.Y; }
        return new(loop, curves.Count, Math.Abs(area / 2), local.Min(p => p.X), local.Min(p => p.Y), local.Max(p => p.X), local.Max(p => p.Y));
    }

    internal static void Verify(Hatch hatch, Boundary[] expected, Action cancel)
    {
        bool Near(double a, double b) => Math.Abs(a - b) <= 1e-7 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
        if (hatch.NumberOfLoops != expected.Length) throw new DomainException("NATIVE_HATCH_MISMATCH", "The hatch does not have one loop per boundary group.", false, new { loops = hatch.NumberOfLoops, expected = expected.Length });
        foreach (var want in expected)
        {
            cancel();
            // The chaining tolerance is 1e-7 of the expected box's larger side, at least 1e-7.
            var got = Measure(want.Loop, hatch.GetLoopAt(want.Loop).Curves, hatch.Normal, 1e-7 * Math.Max(1, Math.Max(want.MaxX - want.MinX, want.MaxY - want.MinY)));
            if (got.Curves != want.Curves || !Near(got.Area, want.Area) || !Near(got.MinX, want.MinX) || !Near(got.MinY, want.MinY) || !Near(got.MaxX, want.MaxX) || !Near(got.MaxY, want.MaxY))
                throw new DomainException("NATIVE_HATCH_MISMATCH", "A hatch loop does not match its boundary curves.", false, new { expected = want, actual = got });
        }
    }
}
