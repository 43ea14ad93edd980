// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// Builds solid bodies: primitives, extrusions, revolutions, lofts and sweeps all skin a sequence of
// rings (copies of one planar loop); curved surfaces are faceted with 64 sides a full turn.
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

internal static class SolidMesher
{
    internal const int N = 64;
    static Runtime.Exception Invalid(string message) => new(ErrorStatus.InvalidInput, message);

    /// <summary>
    /// Joins ring k to ring k+1 with a facet per loop side, and caps the first and last rings unless
    /// periodic. Caps are faces 1 and 2; each side face groups one loop segment (per span when ruled).
    /// </summary>
    internal static SolidBody Skin(IReadOnlyList<Point3d[]> rings, int[] seg, bool periodic, bool ruled = false)
    {
        var raw = new List<(IReadOnlyList<Point3d>, int)>(); var tags = new Dictionary<(int, int), int>(); bool repair = false;
        int n = rings[0].Length, spans = periodic ? rings.Count : rings.Count - 1;
        void Add(IEnumerable<Point3d> pts, int tag)
        {
            var p = new List<Point3d>(); foreach (var q in pts) if (p.Count == 0 || p[^1] != q) p.Add(q);
            while (p.Count > 1 && p[0] == p[^1]) p.RemoveAt(p.Count - 1);
            if (p.Distinct().Count() >= 3) raw.Add((p, tag));
        }
        for (int k = 0; k < spans; k++)
        {
            Point3d[] a = rings[k], b = rings[(k + 1) % rings.Count];
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n, key = ruled ? k : 0;
                if (!tags.TryGetValue((key, seg[i]), out int tag)) tags[(key, seg[i])] = tag = 3 + tags.Count;
                var quad = new[] { a[i], a[j], b[j], b[i] }.Distinct().ToArray();
                var normal = SolidBody.Newell(quad).GetNormal();
                if (quad.Length == 4 && Math.Abs(normal.DotProduct(quad[3] - quad[0])) > 1e-9 * (1 + quad[0].DistanceTo(quad[2]))) { Add(new[] { a[i], a[j], b[j] }, tag); Add(new[] { a[i], b[j], b[i] }, tag); }
                else Add(new[] { a[i], a[j], b[j], b[i] }, tag);
            }
        }
        if (!periodic)
        {
            foreach (var t in Cap(rings[0].Reverse().ToArray(), ref repair)) Add(t, 1);
            foreach (var t in Cap(rings[^1], ref repair)) Add(t, 2);
        }
        var scale = Extents3d.Of(rings.SelectMany(r => r)) is var e ? Math.Max(1, e.MinPoint.DistanceTo(e.MaxPoint)) : 1;
        var body = repair ? SolidBody.FromRaw(raw, 1e-7 * scale, false) : new SolidBody(raw.Select(r => new Facet(r.Item1.ToArray(), r.Item2)).ToArray());
        var volume = body.IsEmpty ? 0 : body.Mass.Volume;
        if (!(Math.Abs(volume) > 1e-12 * scale * scale * scale)) throw new Runtime.Exception(ErrorStatus.GeneralModelingFailure, "The profile sweeps no volume.");
        return volume > 0 ? body : new SolidBody(body.Facets.Select(f => f with { P = f.P.Reverse().ToArray() }).ToArray());
    }

    /// <summary>A convex loop is one facet; any other is cut into ears (collinear corners are left to the T-junction repair).</summary>
    static IEnumerable<Point3d[]> Cap(Point3d[] ring, ref bool repair)
    {
        var p = ring.Distinct().ToList(); if (p.Count < 3) return Array.Empty<Point3d[]>();
        var n = SolidBody.Newell(p); if (n.Length == 0) return Array.Empty<Point3d[]>();
        n = n.GetNormal(); double size = Extents3d.Of(p) is var e ? e.MinPoint.DistanceTo(e.MaxPoint) : 1, tol = 1e-10 * size * size;
        double Turn(Point3d a, Point3d b, Point3d c) => (b - a).CrossProduct(c - b).DotProduct(n);
        var turns = p.Select((q, i) => Turn(p[(i + p.Count - 1) % p.Count], q, p[(i + 1) % p.Count])).ToArray();
        if (turns.All(t => t >= -tol)) return new[] { p.ToArray() };
        repair = true; var result = new List<Point3d[]>();
        p = p.Where((_, i) => Math.Abs(turns[i]) > tol).ToList();
        bool Inside(Point3d q, Point3d a, Point3d b, Point3d c) => Turn(a, b, q) >= 0 && Turn(b, c, q) >= 0 && Turn(c, a, q) >= 0;
        while (p.Count > 3)
        {
            int ear = -1;
            for (int i = 0; i < p.Count && ear < 0; i++)
            {
                Point3d a = p[(i + p.Count - 1) % p.Count], b = p[i], c = p[(i + 1) % p.Count];
                if (Turn(a, b, c) > tol && !p.Any(q => q != a && q != b && q != c && Inside(q, a, b, c))) ear = i;
            }
            if (ear < 0) break;
            result.Add(new[] { p[(ear + p.Count - 1) % p.Count], p[ear], p[(ear + 1) % p.Count] }); p.RemoveAt(ear);
        }
        result.Add(p.ToArray());
        return result;
    }

    static Point3d[] Ellipse(double rx, double ry, double z) => Enumerable.Range(0, N).Select(i => rx == 0 && ry == 0 ? new Point3d(0, 0, z) : new Point3d(rx * Math.Cos(2 * Math.PI * i / N), ry * Math.Sin(2 * Math.PI * i / N), z)).ToArray();
    static Point3d[] Shift(Point3d[] p, Vector3d d) => p.Select(q => q + d).ToArray();

    internal static SolidBody Box(double x, double y, double z)
    {
        if (!(x > 0 && y > 0 && z > 0)) throw Invalid("Box sizes must be positive.");
        var r = new[] { new Point3d(-x / 2, -y / 2, -z / 2), new Point3d(x / 2, -y / 2, -z / 2), new Point3d(x / 2, y / 2, -z / 2), new Point3d(-x / 2, y / 2, -z / 2) };
        return Skin(new[] { r, Shift(r, new Vector3d(0, 0, z)) }, new[] { 0, 1, 2, 3 }, false);
    }
    /// <summary>A box's bounds, sloping from its full height at -X to nothing at +X.</summary>
    internal static SolidBody Wedge(double x, double y, double z)
    {
        if (!(x > 0 && y > 0 && z > 0)) throw Invalid("Wedge sizes must be positive.");
        var r = new[] { new Point3d(-x / 2, -y / 2, -z / 2), new Point3d(x / 2, -y / 2, -z / 2), new Point3d(-x / 2, -y / 2, z / 2) };
        return Skin(new[] { r, Shift(r, new Vector3d(0, y, 0)) }, new[] { 0, 1, 2 }, false);
    }
    /// <summary>Elliptic frustum along Z centred on the origin; a zero top radius makes a cone.</summary>
    internal static SolidBody Frustum(double height, double rx, double ry, double topRx)
    {
        if (!(height > 0 && rx > 0 && ry > 0 && topRx >= 0)) throw Invalid("Frustum sizes must be positive.");
        return Skin(new[] { Ellipse(rx, ry, -height / 2), Ellipse(topRx, topRx * ry / rx, height / 2) }, new int[N], false);
    }
    /// <summary>Regular pyramid (frustum) along Z; the radii reach the corners, the first on +X.</summary>
    internal static SolidBody Pyramid(double height, int sides, double radius, double topRadius)
    {
        if (!(height > 0 && sides >= 3 && radius > 0 && topRadius >= 0)) throw Invalid("Pyramid needs a positive height and radius and three sides.");
        Point3d[] Ring(double r, double z) => Enumerable.Range(0, sides).Select(i => r == 0 ? new Point3d(0, 0, z) : new Point3d(r * Math.Cos(2 * Math.PI * i / sides), r * Math.Sin(2 * Math.PI * i / sides), z)).ToArray();
        return Skin(new[] { Ring(radius, -height / 2), Ring(topRadius, height / 2) }, Enumerable.Range(0, sides).ToArray(), false);
    }
    internal static SolidBody Sphere(double r)
    {
        if (!(r > 0)) throw Invalid("Sphere radius must be positive.");
        var p = new List<Point3d> { new(0, 0, -r) };
        for (int i = 1; i < N / 2; i++) { double a = Math.PI * i / (N / 2) - Math.PI / 2; p.Add(new Point3d(r * Math.Cos(a), 0, r * Math.Sin(a))); }
        p.Add(new Point3d(0, 0, r));
        return Revolve(new Loop(p.ToArray(), p.Select((_, i) => i == p.Count - 1 ? 1 : 0).ToArray()), Point3d.Origin, Vector3d.ZAxis, 2 * Math.PI, 0);
    }
    internal static SolidBody Torus(double major, double minor)
    {
        if (!(minor > 0 && major > minor)) throw Invalid("Torus needs 0 < minor radius < major radius.");
        var p = Enumerable.Range(0, N).Select(i => new Point3d(major + minor * Math.Cos(2 * Math.PI * i / N), 0, minor * Math.Sin(2 * Math.PI * i / N))).ToArray();
        return Revolve(new Loop(p, new int[N]), Point3d.Origin, Vector3d.ZAxis, 2 * Math.PI, 0);
    }

    internal static SolidBody Extrude(Loop loop, Vector3d d) => Skin(new[] { loop.P, Shift(loop.P, d) }, loop.Seg, false);

    /// <summary>Turns the loop by start, then sweeps it by angle about the axis; points on the axis stay put.</summary>
    internal static SolidBody Revolve(Loop loop, Point3d origin, Vector3d axis, double angle, double start)
    {
        if (axis.IsZeroLength() || angle == 0 || Math.Abs(angle) > 2 * Math.PI + 1e-9) throw Invalid("Revolution needs an axis and an angle within one turn.");
        bool full = Math.Abs(angle) >= 2 * Math.PI - 1e-9; int m = Math.Max(4, (int)Math.Ceiling(N * Math.Abs(angle) / (2 * Math.PI)));
        double eps = 1e-9 * Math.Max(1, Extents3d.Of(loop.P) is var e ? e.MinPoint.DistanceTo(e.MaxPoint) : 1);
        var u = axis.GetNormal(); bool OnAxis(Point3d p) => (p - origin).CrossProduct(u).Length <= eps;
        var rings = Enumerable.Range(0, full ? m : m + 1).Select(k => Matrix3d.Rotation(start + angle * k / m, u, origin) is var r ? loop.P.Select(p => OnAxis(p) ? p : p.TransformBy(r)).ToArray() : null!).ToList();
        return Skin(rings, loop.Seg, full);
    }

    /// <summary>Rings through the sections, in order; a smooth loft adds Catmull-Rom rings between sections.</summary>
    internal static SolidBody Loft(IReadOnlyList<Loop> sections, bool ruled, bool closed)
    {
        if (sections.Count < 2) throw Invalid("A loft needs two sections.");
        var loops = sections.ToList(); int n = loops.Max(l => l.P.Length);
        bool same = loops.All(l => l.P.Length == n);
        if (!same) loops = loops.Select(l => Resample(l, n)).ToList();
        var reference = loops[0].Newell;
        for (int k = 0; k < loops.Count; k++)
        {
            if (loops[k].Newell.DotProduct(reference) < 0) loops[k] = loops[k].Reverse();
            if (k == 0) continue;
            Point3d[] prev = loops[k - 1].P, cur = loops[k].P; var offset = Centre(cur) - Centre(prev);
            loops[k] = loops[k].Shift(Enumerable.Range(0, n).MinBy(s => Enumerable.Range(0, n).Sum(i => (cur[(i + s) % n] - offset - prev[i]).Length)));
        }
        var rings = new List<Point3d[]>(); int count = loops.Count, last = closed ? count : count - 1;
        Point3d[] At(int k) => loops[closed ? (k % count + count) % count : Math.Clamp(k, 0, count - 1)].P;
        for (int k = 0; k < last; k++)
        {
            rings.Add(At(k));
            if (ruled || count == 2) continue;
            for (int j = 1; j < 8; j++)
            {
                double t = j / 8.0;
                rings.Add(Enumerable.Range(0, n).Select(i =>
                {
                    Vector3d p0 = At(k - 1)[i].GetAsVector(), p1 = At(k)[i].GetAsVector(), p2 = At(k + 1)[i].GetAsVector(), p3 = At(k + 2)[i].GetAsVector();
                    var r = 0.5 * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t + (3 * p1 - p0 - 3 * p2 + p3) * t * t * t);
                    return new Point3d(r.X, r.Y, r.Z);
                }).ToArray());
            }
        }
        if (!closed) rings.Add(At(count - 1));
        return Skin(rings, same ? loops[0].Seg : new int[n], closed, ruled);
    }

    /// <summary>Moves the profile centre to the path start with the profile normal along the path, then carries the loop along by minimal turns.</summary>
    internal static SolidBody Sweep(Loop loop, Vector3d normal, Point3d centre, Point3d[] path)
    {
        if (path.Length < 2) throw Invalid("A sweep needs a path.");
        bool closed = path.Length > 3 && path[0].DistanceTo(path[^1]) < 1e-9 * (1 + path[0].GetAsVector().Length);
        var q = closed ? path[..^1] : path; int m = q.Length;
        Vector3d Tangent(int k) => closed ? (q[(k + 1) % m] - q[(k + m - 1) % m]).GetNormal() : (q[Math.Min(k + 1, m - 1)] - q[Math.Max(k - 1, 0)]).GetNormal();
        var rings = new List<Point3d[]> { loop.P.Select(p => p.TransformBy(Matrix3d.Displacement(q[0] - centre) * Turn(normal, Tangent(0), centre))).ToArray() };
        for (int k = 1; k < m; k++) rings.Add(rings[^1].Select(p => p.TransformBy(Matrix3d.Displacement(q[k] - q[k - 1]) * Turn(Tangent(k - 1), Tangent(k), q[k - 1]))).ToArray());
        return Skin(rings, loop.Seg, closed);
    }
    static Matrix3d Turn(Vector3d from, Vector3d to, Point3d centre)
    {
        Vector3d f = from.GetNormal(), t = to.GetNormal(), axis = f.CrossProduct(t);
        if (axis.Length < 1e-12) return f.DotProduct(t) < 0 ? Matrix3d.Rotation(Math.PI, f.GetPerpendicularVector(), centre) : Matrix3d.Identity;
        return Matrix3d.Rotation(Math.Atan2(axis.Length, f.DotProduct(t)), axis, centre);
    }
    static Point3d Centre(IReadOnlyList<Point3d> p) => new(p.Average(q => q.X), p.Average(q => q.Y), p.Average(q => q.Z));
    internal static Point3d AreaCentre(Point3d[] p)
    {
        var n = SolidBody.Newell(p).GetNormal(); var r = p[0]; double area = 0; var c = new Vector3d();
        for (int i = 1; i + 1 < p.Length; i++) { double t = (p[i] - r).CrossProduct(p[i + 1] - r).DotProduct(n); area += t; c += t * (p[i] - r + (p[i + 1] - r)) / 3; }
        return area == 0 ? r : r + c / area;
    }
    static Loop Resample(Loop l, int n)
    {
        var p = l.P; var cum = new double[p.Length + 1];
        for (int i = 0; i < p.Length; i++) cum[i + 1] = cum[i] + p[i].DistanceTo(p[(i + 1) % p.Length]);
        return new Loop(Enumerable.Range(0, n).Select(k =>
        {
            double s = cum[^1] * k / n; int i = Math.Clamp(Array.BinarySearch(cum, s) is var b && b >= 0 ? b : ~b - 1, 0, p.Length - 1);
            double t = cum[i + 1] > cum[i] ? (s - cum[i]) / (cum[i + 1] - cum[i]) : 0;
            return p[i] + (p[(i + 1) % p.Length] - p[i]) * t;
        }).ToArray(), new int[n]);
    }

    /// <summary>
    /// Points along a curve: straight polyline segments by their ends, anything else finely enough that
    /// each step turns at most a 64th of a turn. A closed curve's last point is dropped.
    /// </summary>
    internal static Loop Sample(Curve c, out bool closed)
    {
        var p = new List<Point3d>(); var seg = new List<int>();
        if (c is Polyline pl)
        {
            int segments = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
            for (int i = 0; i < segments; i++)
            {
                int steps = pl.GetSegmentType(i) == SegmentType.Arc ? Math.Max(4, (int)Math.Ceiling(N * Math.Abs(4 * Math.Atan(pl.GetBulgeAt(i))) / (2 * Math.PI))) : 1;
                for (int k = 0; k < steps; k++) { p.Add(pl.PointAt(i + (double)k / steps)); seg.Add(i); }
            }
            p.Add(pl.PointAt(segments));
        }
        else if (c is Line line) { p.Add(line.StartPoint); p.Add(line.EndPoint); seg.Add(0); }
        else
        {
            double s = c.StartParam, e = c.EndParam, turning = 0;
            var fine = Enumerable.Range(0, 1025).Select(i => c.PointAt(s + (e - s) * i / 1024)).ToArray();
            for (int i = 2; i < fine.Length; i++) turning += (fine[i - 1] - fine[i - 2]).GetAngleTo(fine[i] - fine[i - 1]) is var a && double.IsFinite(a) ? a : 0;
            int steps = Math.Max(8, (int)Math.Ceiling(N * turning / (2 * Math.PI) - 1e-6));
            for (int i = 0; i <= steps; i++) { p.Add(c.PointAt(s + (e - s) * i / steps)); if (i < steps) seg.Add(0); }
        }
        closed = p.Count > 2 && p[0].DistanceTo(p[^1]) <= 1e-9 * Math.Max(1, p[0].GetAsVector().Length);
        if (closed) p.RemoveAt(p.Count - 1); else seg.Add(seg.Count > 0 ? seg[^1] : 0);
        return new Loop(p.ToArray(), seg.ToArray());
    }

    /// <summary>The loops a profile encloses with their common normal; a curve gives one loop, counter-clockwise about the normal.</summary>
    internal static (List<Loop> loops, Vector3d normal) Profile(Entity profile)
    {
        if (profile is Region region) return region.IsNull ? throw Invalid("The region is empty.") : (region.Loops.ToList(), region.Normal);
        if (profile is not Curve curve) throw new Runtime.Exception(ErrorStatus.WrongObjectType, "A profile is a closed curve or a region.");
        var loop = Sample(curve, out bool closed); var n = loop.Newell;
        if (!closed || n.IsZeroLength()) throw Invalid("A profile must be a closed planar curve.");
        n = n.GetNormal();
        if (loop.P.Any(p => Math.Abs(n.DotProduct(p - loop.P[0])) > 1e-7 * Math.Max(1, Extents3d.Of(loop.P) is var e ? e.MinPoint.DistanceTo(e.MaxPoint) : 1))) throw Invalid("A profile must be planar.");
        return (new List<Loop> { loop }, n);
    }

    /// <summary>Builds a body per loop; loops clockwise about the normal are holes and are subtracted.</summary>
    internal static SolidBody FromProfile(Entity profile, Func<Loop, Vector3d, SolidBody> build)
    {
        var (loops, n) = Profile(profile); SolidBody? result = null;
        foreach (var l in loops.OrderBy(l => l.Newell.DotProduct(n) < 0))
        {
            bool hole = l.Newell.DotProduct(n) < 0; var body = build(hole ? l.Reverse() : l, n);
            result = result is null ? body : SolidCsg.Apply(result, body, hole ? BooleanOperationType.Subtract : BooleanOperationType.Join);
        }
        return result ?? throw Invalid("The profile encloses nothing.");
    }

    /// <summary>
    /// The loops where the plane cuts the body, counter-clockwise about its normal around material. A
    /// vertex on the plane counts as below it; if nothing is cut that way it counts as above, so a face
    /// lying in the plane is its own section.
    /// </summary>
    internal static List<Loop> Section(SolidBody body, Point3d origin, Vector3d normal)
    {
        var n = normal.GetNormal(); double eps = body.Eps;
        foreach (int tie in new[] { -1, 1 })
        {
            var weld = new Welder(eps); var next = new Dictionary<int, (int to, int tag)>();
            foreach (var f in body.Facets)
            {
                var d = f.P.Select(p => n.DotProduct(p - origin)).ToArray(); var s = d.Select(x => Math.Abs(x) <= eps ? tie : Math.Sign(x)).ToArray();
                var cut = new List<Point3d>();
                for (int i = 0; i < d.Length; i++) { int j = (i + 1) % d.Length; if (s[i] != s[j]) cut.Add(f.P[i] + (f.P[j] - f.P[i]) * Math.Clamp(d[i] / (d[i] - d[j]), 0, 1)); }
                if (cut.Count != 2) continue;
                var along = n.CrossProduct(SolidBody.Newell(f.P));
                int a = weld.Id(cut[0]), b = weld.Id(cut[1]); if (a == b) continue;
                if ((cut[1] - cut[0]).DotProduct(along) < 0) (a, b) = (b, a);
                next.TryAdd(a, (b, f.Tag));
            }
            var loops = new List<Loop>(); var used = new HashSet<int>();
            foreach (int start in next.Keys)
            {
                if (used.Contains(start)) continue;
                var p = new List<Point3d>(); var seg = new List<int>(); int cur = start;
                while (used.Add(cur) && next.TryGetValue(cur, out var step)) { p.Add(weld.Points[cur]); seg.Add(step.tag); cur = step.to; }
                if (cur == start && p.Count >= 3) loops.Add(new Loop(p.ToArray(), seg.ToArray()));
            }
            if (loops.Count > 0) return loops;
        }
        return new List<Loop>();
    }

    /// <summary>A cube with one face on the plane, reaching far past the body on the side opposite the normal.</summary>
    internal static SolidBody HalfSpace(SolidBody body, Point3d origin, Vector3d normal)
    {
        var n = normal.GetNormal(); double size = 4 * body.Scale;
        var c = body.Mass.Centroid; c -= n * n.DotProduct(c - origin);
        var x = n.GetPerpendicularVector() * size; var y = n.CrossProduct(x);
        var ring = new[] { c - x - y, c + x - y, c + x + y, c - x + y };
        return Skin(new[] { ring, Shift(ring, -n * 2 * size) }, new[] { 0, 1, 2, 3 }, false);
    }

    /// <summary>
    /// Moves every facet plane along its outward normal by the distance its face asks, each vertex to the
    /// least-squares meeting point of the planes around it; the facets and faces stay as they were.
    /// </summary>
    internal static SolidBody Offset(SolidBody body, Func<int, double> distance)
    {
        var sums = new Dictionary<Point3d, (double[] a, Vector3d b)>();
        foreach (var f in body.Facets)
        {
            var nv = SolidBody.Newell(f.P); if (nv.IsZeroLength()) continue;
            var n = nv.GetNormal(); double w = n.DotProduct(f.P[0].GetAsVector()) + distance(f.Tag);
            foreach (var p in f.P.Distinct())
            {
                if (!sums.TryGetValue(p, out var s)) s = (new double[9], new Vector3d());
                double[] nn = { n.X, n.Y, n.Z };
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) s.a[i * 3 + j] += nn[i] * nn[j];
                sums[p] = (s.a, s.b + n * w);
            }
        }
        var moved = sums.ToDictionary(kv => kv.Key, kv =>
        {
            // Where the planes do not fix a point (a vertex inside a face or on a straight edge), a small pull
            // towards the old position picks the nearest solution.
            var a = kv.Value.a; var plain = new Matrix3d(new[] { a[0], a[1], a[2], 0, a[3], a[4], a[5], 0, a[6], a[7], a[8], 0, 0, 0, 0, 1 });
            double reg = Math.Abs(plain.Determinant) > 1e-9 ? 0 : 1e-9; var b = kv.Value.b + kv.Key.GetAsVector() * reg;
            var m = new Matrix3d(new[] { a[0] + reg, a[1], a[2], 0, a[3], a[4] + reg, a[5], 0, a[6], a[7], a[8] + reg, 0, 0, 0, 0, 1 }).Inverse();
            return new Point3d(0, 0, 0) + b.TransformBy(m);
        });
        var result = new SolidBody(body.Facets.Select(f => f with { P = f.P.Select(p => moved.TryGetValue(p, out var q) ? q : p).ToArray() }).ToArray());
        if (!(result.Mass.Volume > 0)) throw new Runtime.Exception(ErrorStatus.GeneralModelingFailure, "The offset leaves no body.");
        return result;
    }
}
