// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// Booleans of closed polyhedra by binary space partitioning: each body's facets become a BSP tree,
// each tree clips away the other's facets on the wrong side, and what is left is joined and repaired.
using Teigha.Geometry;

namespace Teigha.DatabaseServices;

internal static class SolidCsg
{
    sealed record Poly(Point3d[] P, Vector3d N, double W, int Tag)
    {
        internal Poly Flip() => new(P.Reverse().ToArray(), -N, -W, Tag);
    }
    sealed class Node
    {
        internal Vector3d N; internal double W; internal bool HasPlane;
        internal Node? Front, Back;
        internal List<Poly> Polys = new();
    }

    /// <summary>The result, or null when nothing is left. The second body's faces are renumbered after the first's.</summary>
    internal static SolidBody? Apply(SolidBody a, SolidBody b, BooleanOperationType op)
    {
        if (a.IsEmpty || b.IsEmpty) return op == BooleanOperationType.Join ? (a.IsEmpty ? b : a) : op == BooleanOperationType.Intersection || a.IsEmpty ? null : a;
        double scale = Extents3d.Of(a.Points.Concat(b.Points)) is var e ? Math.Max(1, e.MinPoint.DistanceTo(e.MaxPoint)) : 1, eps = 1e-7 * scale;
        IEnumerable<Poly> Polys(SolidBody s, int offset) => s.Facets.Select(f => (f, n: SolidBody.Newell(f.P))).Where(x => x.n.Length > 1e-14 * scale * scale)
            .Select(x => new Poly(x.f.P, x.n.GetNormal(), x.n.GetNormal().DotProduct(x.f.P[0].GetAsVector()), x.f.Tag + offset));
        Node A = new(), B = new();
        // Works only on the bodies' flat facets, so a curved face is cut as its facets and the
        // result stays faceted, unlike nanoCAD, whose solids keep exact curved surfaces through a
        // boolean.
        Build(A, Polys(a, 0).ToList(), eps); Build(B, Polys(b, a.MaxTag).ToList(), eps);
        if (op == BooleanOperationType.Join) { ClipTo(A, B, eps); ClipTo(B, A, eps); Invert(B); ClipTo(B, A, eps); Invert(B); Build(A, All(B), eps); }
        else if (op == BooleanOperationType.Intersection) { Invert(A); ClipTo(B, A, eps); Invert(B); ClipTo(A, B, eps); ClipTo(B, A, eps); Build(A, All(B), eps); Invert(A); }
        else { Invert(A); ClipTo(A, B, eps); ClipTo(B, A, eps); Invert(B); ClipTo(B, A, eps); Invert(B); Build(A, All(B), eps); Invert(A); }
        var result = SolidBody.FromRaw(All(A).Select(p => ((IReadOnlyList<Point3d>)p.P, p.Tag)), eps, true);
        return result.IsEmpty || result.Mass.Volume <= 1e-12 * scale * scale * scale ? null : result;
    }

    static IEnumerable<Node> Nodes(Node root)
    {
        var stack = new Stack<Node>(); stack.Push(root);
        while (stack.Count > 0) { var n = stack.Pop(); yield return n; if (n.Front is not null) stack.Push(n.Front); if (n.Back is not null) stack.Push(n.Back); }
    }
    static List<Poly> All(Node root) => Nodes(root).SelectMany(n => n.Polys).ToList();
    static void Invert(Node root)
    {
        foreach (var n in Nodes(root).ToList()) { n.Polys = n.Polys.Select(p => p.Flip()).ToList(); n.N = -n.N; n.W = -n.W; (n.Front, n.Back) = (n.Back, n.Front); }
    }
    static void ClipTo(Node root, Node by, double eps) { foreach (var n in Nodes(root).ToList()) n.Polys = Clip(by, n.Polys, eps); }

    /// <summary>Keeps the parts of the polygons that lie outside the solid the tree bounds.</summary>
    static List<Poly> Clip(Node root, List<Poly> polys, double eps)
    {
        var result = new List<Poly>(); var stack = new Stack<(Node, List<Poly>)>(); stack.Push((root, polys));
        while (stack.Count > 0)
        {
            var (node, list) = stack.Pop();
            if (!node.HasPlane) { result.AddRange(list); continue; }
            List<Poly> front = new(), back = new();
            foreach (var p in list) Split(node, p, front, back, front, back, eps);
            if (node.Front is not null) stack.Push((node.Front, front)); else result.AddRange(front);
            if (node.Back is not null) stack.Push((node.Back, back));
        }
        return result;
    }
    static void Build(Node root, List<Poly> polys, double eps)
    {
        var stack = new Stack<(Node, List<Poly>)>(); stack.Push((root, polys));
        while (stack.Count > 0)
        {
            var (node, list) = stack.Pop(); if (list.Count == 0) continue;
            // A node takes its first polygon's plane and keeps that polygon, even one whose corners stray from it.
            if (!node.HasPlane) { node.N = list[0].N; node.W = list[0].W; node.HasPlane = true; node.Polys.Add(list[0]); list.RemoveAt(0); }
            List<Poly> front = new(), back = new();
            foreach (var p in list) Split(node, p, node.Polys, node.Polys, front, back, eps);
            if (front.Count > 0) stack.Push((node.Front ??= new Node(), front));
            if (back.Count > 0) stack.Push((node.Back ??= new Node(), back));
        }
    }
    static void Split(Node plane, Poly p, List<Poly> coplanarFront, List<Poly> coplanarBack, List<Poly> front, List<Poly> back, double eps)
    {
        int all = 0, count = p.P.Length;
        double Distance(int i) { var q = p.P[i]; return plane.N.X * q.X + plane.N.Y * q.Y + plane.N.Z * q.Z - plane.W; }
        for (int i = 0; i < count && all != 3; i++) { double x = Distance(i); all |= x < -eps ? 2 : x > eps ? 1 : 0; }
        if (all == 0) (plane.N.DotProduct(p.N) > 0 ? coplanarFront : coplanarBack).Add(p);
        else if (all == 1) front.Add(p);
        else if (all == 2) back.Add(p);
        else
        {
            var d = new double[count]; var side = new int[count];
            for (int i = 0; i < count; i++) { d[i] = Distance(i); side[i] = d[i] < -eps ? 2 : d[i] > eps ? 1 : 0; }
            List<Point3d> f = new(), b = new();
            for (int i = 0; i < p.P.Length; i++)
            {
                int j = (i + 1) % p.P.Length;
                if (side[i] != 2) f.Add(p.P[i]);
                if (side[i] != 1) b.Add(p.P[i]);
                if ((side[i] | side[j]) == 3) { var v = p.P[i] + (p.P[j] - p.P[i]) * (d[i] / (d[i] - d[j])); f.Add(v); b.Add(v); }
            }
            if (f.Count >= 3) front.Add(p with { P = f.ToArray() });
            if (b.Count >= 3) back.Add(p with { P = b.ToArray() });
        }
    }
}
