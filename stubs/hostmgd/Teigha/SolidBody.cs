// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// The body of a Solid3d: a closed polyhedron of convex planar facets, oriented outward, each tagged with
// the logical face it belongs to. Adjacent facets share their corner points exactly and have no
// T-junctions, so faces, edges and vertices follow from the facets alone.
using Teigha.Geometry;

namespace Teigha.DatabaseServices;

internal readonly record struct Facet(Point3d[] P, int Tag);

/// <summary>A closed planar loop; Seg[i] names the profile segment the side P[i]→P[i+1] came from.</summary>
internal sealed record Loop(Point3d[] P, int[] Seg)
{
    internal Loop Reverse() { int n = P.Length; return new(P.Reverse().ToArray(), Enumerable.Range(0, n).Select(i => Seg[((n - 2 - i) % n + n) % n]).ToArray()); }
    internal Loop Shift(int s) { int n = P.Length; return new(Enumerable.Range(0, n).Select(i => P[(i + s) % n]).ToArray(), Enumerable.Range(0, n).Select(i => Seg[(i + s) % n]).ToArray()); }
    internal Loop Map(Func<Point3d, Point3d> f) => new(P.Select(f).ToArray(), Seg);
    internal Vector3d Newell => SolidBody.Newell(P);
}

internal sealed class SolidBody
{
    internal readonly Facet[] Facets;
    internal SolidBody(Facet[] facets) { Facets = facets; }
    internal IEnumerable<Point3d> Points => Facets.SelectMany(f => f.P);
    internal bool IsEmpty => Facets.Length == 0;
    double? _scale;
    internal double Scale => _scale ??= Facets.Length == 0 ? 1 : Math.Max(1, Extents3d.Of(Points) is var e ? e.MaxPoint.DistanceTo(e.MinPoint) : 1);
    internal double Eps => 1e-7 * Scale;
    internal int MaxTag => Facets.Length == 0 ? 0 : Facets.Max(f => f.Tag);

    /// <summary>Twice the area times the unit normal (Newell's method).</summary>
    internal static Vector3d Newell(IReadOnlyList<Point3d> p)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < p.Count; i++)
        {
            Point3d a = p[i], b = p[(i + 1) % p.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new(x, y, z);
    }

    (double, Point3d)? _mass;
    /// <summary>Volume and centroid by the divergence theorem: signed tetrahedra from a reference point over fan triangles.</summary>
    internal (double Volume, Point3d Centroid) Mass => _mass ??= ComputeMass();
    (double, Point3d) ComputeMass()
    {
        var r = Facets[0].P[0]; double v = 0; var c = new Vector3d();
        foreach (var f in Facets)
            for (int k = 1; k + 1 < f.P.Length; k++)
            {
                Vector3d a = f.P[0] - r, b = f.P[k] - r, d = f.P[k + 1] - r;
                double dv = a.DotProduct(b.CrossProduct(d)) / 6; v += dv; c += dv * (a + b + d) / 4;
            }
        return (v, v == 0 ? r : r + c / v);
    }

    internal SolidBody Transform(Matrix3d m)
    {
        bool flip = m.Determinant < 0;
        var map = new Dictionary<Point3d, Point3d>();
        Point3d T(Point3d p) => map.TryGetValue(p, out var q) ? q : map[p] = p.TransformBy(m);
        return new(Facets.Select(f => new Facet((flip ? f.P.Reverse() : f.P).Select(T).ToArray(), f.Tag)).ToArray());
    }
    internal SolidBody Retag(int offset) => new(Facets.Select(f => f with { Tag = f.Tag + offset }).ToArray());

    SolidTopology? _topology;
    internal SolidTopology Topology => _topology ??= new(this);

    /// <summary>
    /// Welds the points of raw polygons within eps, drops degenerate polygons and inserts every vertex
    /// that lies inside a polygon side into that side. With regroup, facets of one tag that are not
    /// connected become separate faces, and adjacent coplanar planar faces become one.
    /// </summary>
    internal static SolidBody FromRaw(IEnumerable<(IReadOnlyList<Point3d> P, int Tag)> raw, double eps, bool regroup)
    {
        var weld = new Welder(eps);
        var polys = new List<(List<int> I, int Tag)>();
        foreach (var (p, tag) in raw)
        {
            var ids = new List<int>();
            foreach (var q in p) { int id = weld.Id(q); if (ids.Count == 0 || ids[^1] != id) ids.Add(id); }
            while (ids.Count > 1 && ids[0] == ids[^1]) ids.RemoveAt(ids.Count - 1);
            if (ids.Distinct().Count() >= 3) polys.Add((ids, tag));
        }
        var v = weld.Points;
        var order = Enumerable.Range(0, v.Count).OrderBy(i => v[i].X).ToArray(); var xs = order.Select(i => v[i].X).ToArray();
        for (int f = 0; f < polys.Count; f++)
        {
            var ids = polys[f].I; var fixedIds = new List<int>(); var own = ids.ToHashSet();
            for (int k = 0; k < ids.Count; k++)
            {
                int a = ids[k], b = ids[(k + 1) % ids.Count]; fixedIds.Add(a);
                var d = v[b] - v[a]; double len2 = d.DotProduct(d), hi = Math.Max(v[a].X, v[b].X) + eps;
                int j = Array.BinarySearch(xs, Math.Min(v[a].X, v[b].X) - eps); if (j < 0) j = ~j;
                var hits = new List<(double t, int i)>();
                for (; j < xs.Length && xs[j] <= hi; j++)
                {
                    int i = order[j]; if (own.Contains(i)) continue;
                    double t = (v[i] - v[a]).DotProduct(d) / len2;
                    if (t > 0 && t < 1 && (v[a] + d * t).DistanceTo(v[i]) <= eps) hits.Add((t, i));
                }
                fixedIds.AddRange(hits.OrderBy(h => h.t).Select(h => h.i));
            }
            polys[f] = (fixedIds, polys[f].Tag);
        }
        var facets = polys.Select(p => new Facet(p.I.Select(i => v[i]).ToArray(), p.Tag)).ToArray();
        return new SolidBody(regroup ? Regroup(facets, eps) : facets);
    }

    static Facet[] Regroup(Facet[] facets, double eps)
    {
        var parent = Enumerable.Range(0, facets.Length).ToArray();
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        var planar = facets.GroupBy(f => f.Tag).ToDictionary(g => g.Key, g => SolidTopology.Plane(g, eps) is not null);
        var normals = facets.Select(f => Newell(f.P).GetNormal()).ToArray();
        var owner = new Dictionary<(Point3d, Point3d), int>();
        for (int f = 0; f < facets.Length; f++) for (int k = 0; k < facets[f].P.Length; k++) owner.TryAdd((facets[f].P[k], facets[f].P[(k + 1) % facets[f].P.Length]), f);
        for (int f = 0; f < facets.Length; f++)
            for (int k = 0; k < facets[f].P.Length; k++)
                if (owner.TryGetValue((facets[f].P[(k + 1) % facets[f].P.Length], facets[f].P[k]), out int g))
                {
                    int tf = facets[f].Tag, tg = facets[g].Tag;
                    if (tf == tg || planar[tf] && planar[tg] && normals[f].DotProduct(normals[g]) > 1 - 1e-9) parent[Find(f)] = Find(g);
                }
        var tags = new Dictionary<int, int>();
        return facets.Select((f, i) => f with { Tag = tags.TryGetValue(Find(i), out var t) ? t : tags[Find(i)] = tags.Count + 1 }).ToArray();
    }
}

/// <summary>Finds a point within eps of an earlier one through a grid of 2·eps cells.</summary>
internal sealed class Welder
{
    readonly double _cell;
    readonly double _eps;
    readonly Dictionary<(long, long, long), List<int>> _cells = new();
    internal readonly List<Point3d> Points = new();
    internal Welder(double eps) { _eps = eps; _cell = 2 * eps; }
    internal int Id(Point3d p)
    {
        long x = (long)Math.Floor(p.X / _cell), y = (long)Math.Floor(p.Y / _cell), z = (long)Math.Floor(p.Z / _cell);
        for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++) for (long dz = -1; dz <= 1; dz++)
            if (_cells.TryGetValue((x + dx, y + dy, z + dz), out var list)) foreach (int i in list) if (Points[i].DistanceTo(p) <= _eps) return i;
        Points.Add(p);
        if (!_cells.TryGetValue((x, y, z), out var cell)) _cells[(x, y, z)] = cell = new();
        cell.Add(Points.Count - 1);
        return Points.Count - 1;
    }
}

internal sealed record SolidEdge(int Id, int FaceA, int FaceB, Point3d[] Points, bool Closed);
internal sealed record SolidFace(int Id, Plane? Plane, List<int[]> Loops);

/// <summary>
/// Faces are the facet tags. Edges are the chains of facet sides between two faces, cut where a third
/// face meets; a chain with no such vertex is a closed edge. Ids count from 1.
/// </summary>
internal sealed class SolidTopology
{
    internal readonly SortedDictionary<int, SolidFace> Faces = new();
    internal readonly List<SolidEdge> Edges = new();
    internal readonly List<Point3d> Vertices = new();
    /// <summary>Every facet side has exactly one reversed partner: the mesh is closed and consistently oriented.</summary>
    internal readonly bool Closed;

    internal static Plane? Plane(IEnumerable<Facet> facets, double eps)
    {
        var list = facets.ToList(); var big = list.MaxBy(f => SolidBody.Newell(f.P).Length);
        var n = SolidBody.Newell(big.P).GetNormal(); var o = big.P[0];
        bool flat = list.All(f => SolidBody.Newell(f.P).GetNormal().DotProduct(n) > 1 - 1e-9 && f.P.All(p => Math.Abs(n.DotProduct(p - o)) <= eps));
        return flat ? new Plane(o, n) : null;
    }

    internal SolidTopology(SolidBody body)
    {
        var owner = new Dictionary<(Point3d, Point3d), int>(); var count = new Dictionary<(Point3d, Point3d), int>();
        var tagsAt = new Dictionary<Point3d, HashSet<int>>();
        var f = body.Facets;
        IEnumerable<(Point3d a, Point3d b)> Sides(Facet x) => x.P.Select((p, k) => (p, x.P[(k + 1) % x.P.Length]));
        for (int i = 0; i < f.Length; i++)
            foreach (var s in Sides(f[i]))
            {
                owner.TryAdd(s, i); count[s] = count.GetValueOrDefault(s) + 1;
                if (!tagsAt.TryGetValue(s.a, out var set)) { tagsAt[s.a] = set = new(); Vertices.Add(s.a); }
                set.Add(f[i].Tag);
            }
        Closed = count.All(c => c.Value == 1 && count.GetValueOrDefault((c.Key.Item2, c.Key.Item1)) == 1);
        int Across((Point3d a, Point3d b) s) => owner.TryGetValue((s.b, s.a), out int g) ? f[g].Tag : 0;
        bool Corner(Point3d p) => tagsAt[p].Count >= 3;

        // Boundary sides of each face, in facet order; an edge runs along the sides of its lower-tag face.
        var boundary = new List<((Point3d a, Point3d b) s, int tag, int other)>();
        for (int i = 0; i < f.Length; i++) foreach (var s in Sides(f[i])) if (Across(s) is var t && t != f[i].Tag) boundary.Add((s, f[i].Tag, t));
        var edgeSides = boundary.Where(x => x.other == 0 || x.tag < x.other).ToList();
        var from = edgeSides.ToLookup(x => x.s.a);
        var edgeOf = new Dictionary<(Point3d, Point3d), int>();
        void Chain(((Point3d a, Point3d b) s, int tag, int other) start)
        {
            var pts = new List<Point3d> { start.s.a }; var cur = start; int id = Edges.Count + 1;
            while (true)
            {
                edgeOf[cur.s] = id; pts.Add(cur.s.b);
                if (Corner(cur.s.b) || cur.s.b == pts[0]) break;
                var c = cur; var next = from[cur.s.b].FirstOrDefault(x => x.tag == c.tag && x.other == c.other && !edgeOf.ContainsKey(x.s));
                if (next.tag == 0) break;
                cur = next;
            }
            Edges.Add(new SolidEdge(id, start.tag, start.other, pts.ToArray(), pts.Count > 2 && pts[0] == pts[^1]));
        }
        foreach (var x in edgeSides) if (!edgeOf.ContainsKey(x.s) && Corner(x.s.a)) Chain(x);
        foreach (var x in edgeSides) if (!edgeOf.ContainsKey(x.s)) Chain(x);

        foreach (var group in f.GroupBy(x => x.Tag))
        {
            var sides = boundary.Where(x => x.tag == group.Key).Select(x => x.s).ToList();
            var next = sides.ToLookup(s => s.a); var used = new HashSet<(Point3d, Point3d)>(); var loops = new List<int[]>();
            foreach (var s0 in sides)
            {
                if (used.Contains(s0)) continue;
                var ids = new List<int>(); var s = s0;
                while (used.Add(s))
                {
                    // A side with no edge lies on a crack a boolean left; the loop passes over it.
                    if (edgeOf.TryGetValue(s, out var id) || edgeOf.TryGetValue((s.b, s.a), out id)) { if (ids.Count == 0 || ids[^1] != id) ids.Add(id); }
                    s = next[s.b].FirstOrDefault(x => !used.Contains(x)); if (s == default) break;
                }
                if (ids.Count > 1 && ids[0] == ids[^1]) ids.RemoveAt(ids.Count - 1);
                loops.Add(ids.ToArray());
            }
            Faces[group.Key] = new SolidFace(group.Key, Plane(group, body.Eps), loops);
        }
    }
}
