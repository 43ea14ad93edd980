// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// A Region is a planar area bounded by closed loops (outer loops counter-clockwise about its normal,
// holes clockwise); curves are faceted into the loops as profiles of solids are (SolidMesher.Sample).
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

public readonly struct RegionAreaProperties
{
    internal RegionAreaProperties(double area, double perimeter, Point2d centroid) { Area = area; Perimeter = perimeter; Centroid = centroid; }
    public double Area { get; }
    public double Perimeter { get; }
    /// <summary>In the coordinate system given to AreaProperties.</summary>
    public Point2d Centroid { get; }
}

public class Region : Entity
{
    List<Loop> _loops = new();
    public Region() { }
    internal Region(IEnumerable<Loop> loops, Vector3d normal) { _loops = loops.ToList(); Normal = normal.GetNormal(); }
    internal IReadOnlyList<Loop> Loops => _loops;
    public Vector3d Normal { get; private set; } = Vector3d.ZAxis;
    public bool IsNull => _loops.Count == 0;

    (double area, Point3d centroid) Measure()
    {
        if (IsNull) return (0, Point3d.Origin);
        var r = _loops[0].P[0]; double area = 0; var c = new Vector3d();
        foreach (var l in _loops)
            for (int i = 0; i < l.P.Length; i++)
            {
                Vector3d a = l.P[i] - r, b = l.P[(i + 1) % l.P.Length] - r; double t = a.CrossProduct(b).DotProduct(Normal) / 2;
                area += t; c += t * (a + b) / 3;
            }
        return (Math.Abs(area), area == 0 ? r : r + c / area);
    }
    public double Area => Measure().area;
    public RegionAreaProperties AreaProperties(ref Point3d origin, ref Vector3d xAxis, ref Vector3d yAxis)
    {
        var (area, centroid) = Measure(); var v = centroid - origin;
        // Perimeter here is summed over the faceted loop sides, so an arc or circle gives the
        // total of its chords, a little under the true curve length that the real Region reports;
        // Area from Measure likewise covers only the facet polygon.
        var perimeter = _loops.Sum(l => l.P.Select((p, i) => p.DistanceTo(l.P[(i + 1) % l.P.Length])).Sum());
        return new(area, perimeter, new Point2d(v.DotProduct(xAxis.GetNormal()), v.DotProduct(yAxis.GetNormal())));
    }
    protected override IEnumerable<Point3d> ExtentPoints() => _loops.SelectMany(l => l.P);
    public override void TransformBy(Matrix3d transform)
    {
        UpgradeOpen();
        bool mirrored = transform.Determinant < 0;
        _loops = _loops.Select(l => l.Map(p => p.TransformBy(transform)) is var t && mirrored ? t.Reverse() : t).ToList();
        Normal = (Normal.TransformBy(transform) * (mirrored ? -1 : 1)).GetNormal();
    }

    /// <summary>
    /// One region for each closed curve, and for each chain of open curves that meet end to end and
    /// close. The region's normal follows the curve's normal where the curve is planar and has one.
    /// </summary>
    public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
    {
        var result = new DBObjectCollection(); var open = new List<Point3d[]>();
        foreach (var item in curveSegments)
        {
            var curve = item as Curve ?? throw new Runtime.Exception(ErrorStatus.WrongObjectType, "Regions are made from curves.");
            var loop = SolidMesher.Sample(curve, out bool closed);
            if (closed) result.Add(Make(loop, curve.Normal)); else open.Add(loop.P);
        }
        double tol = 1e-7 * Math.Max(1, open.Count == 0 ? 1 : Extents3d.Of(open.SelectMany(p => p)) is var e ? e.MinPoint.DistanceTo(e.MaxPoint) : 1);
        while (open.Count > 0)
        {
            var chain = open[0].ToList(); var seg = Enumerable.Repeat(0, chain.Count - 1).ToList(); open.RemoveAt(0);
            while (chain[0].DistanceTo(chain[^1]) > tol)
            {
                int i = open.FindIndex(p => p[0].DistanceTo(chain[^1]) <= tol || p[^1].DistanceTo(chain[^1]) <= tol);
                if (i < 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The curves do not close a loop.");
                chain.AddRange((open[i][0].DistanceTo(chain[^1]) <= tol ? open[i] : open[i].Reverse()).Skip(1)); seg.AddRange(Enumerable.Repeat(seg[^1] + 1, open[i].Length - 1)); open.RemoveAt(i);
            }
            chain.RemoveAt(chain.Count - 1);
            // A loop chained from open curves always takes the normal that faces +Z, whatever the
            // curves' own normals.
            result.Add(Make(new Loop(chain.ToArray(), seg.ToArray()), Vector3d.ZAxis));
        }
        return result;
    }
    static Region Make(Loop loop, Vector3d preferred)
    {
        var points = loop.P; var n = SolidBody.Newell(points);
        if (points.Length < 3 || n.IsZeroLength()) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The loop encloses no area.");
        n = n.GetNormal(); double size = Extents3d.Of(points) is var e ? e.MinPoint.DistanceTo(e.MaxPoint) : 1;
        if (points.Any(p => Math.Abs(n.DotProduct(p - points[0])) > 1e-7 * Math.Max(1, size))) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The loop is not planar.");
        return n.DotProduct(preferred) < 0 ? new Region(new[] { loop.Reverse() }, -n) : new Region(new[] { loop }, n);
    }
}
