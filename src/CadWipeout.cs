/*
 * Builds a Wipeout from a WipeoutSpec's XY vertices after checking them, using the shoelace sum
 * for the area and a pairwise edge test for crossings.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Wipeouts in local XY: a simple polygon of at least three vertices and non-zero area.</summary>
internal static class CadWipeout
{
    public static Wipeout CreateLocal(WipeoutSpec spec, Action? cancel)
    {
        var v = spec.Vertices;
        double area = 0;
        // The shoelace sum over consecutive vertices wraps to the first; for the square (0,0),
        // (1,0), (1,1), (0,1) the terms are 0, 1, 1 and 0, so the sum is 2 and the area 1.
        for (int i = 0; i < v.Length; i++) { cancel?.Invoke(); var (a, b) = (v[i], v[(i + 1) % v.Length]); area += a.X * b.Y - b.X * a.Y; }
        if (v.Length < 3 || v.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)) || Math.Abs(area) / 2 <= 1e-12 || SelfIntersects(v))
            throw new DomainException("INVALID_ARGUMENT", "A wipeout needs at least three finite vertices forming a simple polygon of non-zero area.");
        var wipeout = new Wipeout { ShowFrame = spec.ShowFrame };
        // The first vertex is appended again to close the boundary.
        wipeout.SetFrom(new Point2dCollection(v.Append(v[0]).Select(p => new Point2d(p.X, p.Y)).ToArray()), Vector3d.ZAxis);
        return wipeout;
    }

    /// <summary>Whether two edges that are not neighbours cross or touch.</summary>
    static bool SelfIntersects(Point2[] v)
    {
        int n = v.Length;
        double Cross(Point2 o, Point2 a, Point2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
            {
                // The first and last edges share vertex 0, so they count as neighbours and are
                // skipped, as are consecutive edges, since j starts at i + 2.
                if (i == 0 && j == n - 1) continue;
                var (a, b, c, d) = (v[i], v[(i + 1) % n], v[j], v[(j + 1) % n]);
                // A sign product of zero or less puts each edge's ends on opposite sides of, or
                // on, the other's line, so touching counts as crossing.
                if (Math.Sign(Cross(a, b, c)) * Math.Sign(Cross(a, b, d)) <= 0 && Math.Sign(Cross(c, d, a)) * Math.Sign(Cross(c, d, b)) <= 0) return true;
            }
        return false;
    }
}
