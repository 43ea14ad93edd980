// Stands in for nanoCAD's managed API (Teigha.BoundaryRepresentation, Teigha.Geometry): nanoCAD is not on these machines.
// The B-rep of a Solid3d is read from its faceted body (SolidTopology): faces are the body's logical
// faces, edges the chains between two of them. An edge's curve is recognised from its points: a
// straight chain is a line, a chain on one circle (four sides or more) a circle or an arc.
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace Teigha.Geometry
{
    public abstract class Entity3d : IDisposable { public virtual void Dispose() { } }
    public abstract class Curve3d : Entity3d { }
    public abstract class Surface : Entity3d { }
    public class LineSegment3d : Curve3d { }
    public class CircularArc3d : Curve3d { }
    public class NurbCurve3d : Curve3d { }
}

namespace Teigha.BoundaryRepresentation
{
    /// <summary>What an edge's points are: a line, a circle or arc (centre, normal, radius), or only points.</summary>
    internal sealed record EdgeShape(Point3d[] Points, bool Closed, char Kind, Point3d Centre, Vector3d Normal, double Radius, bool Forward)
    {
        internal static EdgeShape Of(SolidEdge edge, double eps)
        {
            var p = edge.Closed ? edge.Points[..^1] : edge.Points;
            EdgeShape Plain(char kind) => new(edge.Points, edge.Closed, kind, default, default, 0, true);
            var chord = p[^1] - p[0];
            if (!edge.Closed && p.All(q => (q - p[0]).CrossProduct(chord).Length <= eps * chord.Length)) return Plain('L');
            // Points inside a straight run (T-junctions) are passed over; the corners must lie on one circle.
            p = p.Where((q, i) => (edge.Closed || i > 0 && i < p.Length - 1) is var inner && !(inner && (q - p[(i + p.Length - 1) % p.Length]).CrossProduct(p[(i + 1) % p.Length] - q).Length <= eps * p[(i + 1) % p.Length].DistanceTo(p[(i + p.Length - 1) % p.Length]))).ToArray();
            if (p.Length < 5) return Plain('S');
            Point3d a = p[0], b = p[p.Length / 3], c = p[2 * p.Length / 3];
            Vector3d ab = b - a, ac = c - a, n = ab.CrossProduct(ac);
            if (n.Length <= eps * eps) return Plain('S');
            var centre = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
            double r = a.DistanceTo(centre), tol = Math.Max(eps, 1e-6 * r); var u = n.GetNormal();
            if (p.Any(q => Math.Abs(q.DistanceTo(centre) - r) > tol || Math.Abs(u.DotProduct(q - centre)) > tol)) return Plain('S');
            u = Face.Canonical(u);
            double turn = 0; for (int i = 0; i < edge.Points.Length - 1; i++) turn += (edge.Points[i] - centre).CrossProduct(edge.Points[i + 1] - centre).DotProduct(u);
            return new EdgeShape(edge.Points, edge.Closed, 'C', centre, u, r, turn > 0);
        }
        internal Curve3d ToCurve3d() => Kind == 'C' ? new CircularArc3d() : Kind == 'L' ? new LineSegment3d() : new NurbCurve3d();
        internal Curve ToCurve()
        {
            if (Kind == 'L') return new Line(Points[0], Points[^1]);
            if (Kind == 'C' && Closed) return new Circle(Centre, Normal, Radius);
            if (Kind == 'C')
            {
                var x = Normal.GetPerpendicularVector(); var y = Normal.CrossProduct(x);
                double Angle(Point3d q) { var v = q - Centre; var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
                return Forward ? new Arc(Centre, Normal, Radius, Angle(Points[0]), Angle(Points[^1])) : new Arc(Centre, Normal, Radius, Angle(Points[^1]), Angle(Points[0]));
            }
            var fit = new Point3dCollection(Closed ? Points[..^1] : Points);
            return Closed ? new Spline(fit, true, KnotParameterizationEnum.Chord, 3, 0) : new Spline(fit, 4, 0);
        }
    }

    public sealed class Brep : IDisposable
    {
        internal readonly ObjectId Owner;
        internal readonly SolidTopology? Topology;
        internal readonly double Eps;
        public Brep(Entity entity)
        {
            if (entity is Solid3d { IsNull: false } solid) { Owner = solid.ObjectId; Topology = solid.Body!.Topology; Eps = solid.Body.Eps; }
        }
        public bool IsNull => Topology is null;
        public IEnumerable<Face> Faces => Topology?.Faces.Values.Select(f => new Face(this, f)) ?? Enumerable.Empty<Face>();
        public IEnumerable<Edge> Edges => Topology?.Edges.Select(e => new Edge(this, e)) ?? Enumerable.Empty<Edge>();
        /// <summary>True when every facet side meets exactly one reversed side: a closed, consistently oriented body.</summary>
        public bool CheckEntity() => Topology?.Closed ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The B-rep is empty.");
        internal FullSubentityPath Path(SubentityType type, int index) => new(new[] { Owner }, new SubentityId(type, new IntPtr(index)));
        public void Dispose() { }
    }

    public abstract class BrepEntity : IDisposable
    {
        internal BrepEntity(Brep brep, SubentityType type, int index) { Brep = brep; SubentityPath = brep.Path(type, index); }
        internal Brep Brep { get; }
        public FullSubentityPath SubentityPath { get; }
        public void Dispose() { }
    }

    public sealed class Face : BrepEntity
    {
        readonly SolidFace _face;
        internal Face(Brep brep, SolidFace face) : base(brep, SubentityType.Face, face.Id) { _face = face; }
        /// <summary>A Plane for a planar face, its normal pointing to its largest positive coordinate; any other face is an external surface.</summary>
        public Surface Surface => _face.Plane is { } p ? new Plane(p.PointOnPlane, Canonical(p.Normal)) : new ExternalBoundedSurface { IsPlane = false };
        public bool IsOrientToSurface => _face.Plane is not { } p || Canonical(p.Normal) == p.Normal;
        public IEnumerable<BoundaryLoop> Loops => _face.Loops.Select(l => new BoundaryLoop(Brep, l));
        internal static Vector3d Canonical(Vector3d n) => new[] { n.X, n.Y, n.Z }.MaxBy(Math.Abs) < 0 ? new Vector3d(0.0 - n.X, 0.0 - n.Y, 0.0 - n.Z) : n;
    }

    public sealed class BoundaryLoop : IDisposable
    {
        readonly Brep _brep; readonly int[] _edges;
        internal BoundaryLoop(Brep brep, int[] edges) { _brep = brep; _edges = edges; }
        public IEnumerable<Edge> Edges => _edges.Select(i => new Edge(_brep, _brep.Topology!.Edges[i - 1]));
        public void Dispose() { }
    }

    public sealed class Edge : BrepEntity
    {
        readonly SolidEdge _edge;
        readonly EdgeShape _shape;
        internal Edge(Brep brep, SolidEdge edge) : base(brep, SubentityType.Edge, edge.Id) { _edge = edge; _shape = EdgeShape.Of(edge, brep.Eps); }
        public Curve3d Curve => _shape.ToCurve3d();
        /// <summary>Whether the edge runs the way its curve does (a circle runs counter-clockwise about its normal).</summary>
        public bool IsOrientToCurve => _shape.Forward;
        /// <summary>The ends of an open edge; a closed edge has none.</summary>
        public Vertex? Vertex1 => _edge.Closed ? null : new Vertex(Brep, _edge.Points[0]);
        public Vertex? Vertex2 => _edge.Closed ? null : new Vertex(Brep, _edge.Points[^1]);
    }

    public sealed class Vertex : BrepEntity
    {
        internal Vertex(Brep brep, Point3d point) : base(brep, SubentityType.Vertex, brep.Topology!.Vertices.IndexOf(point) + 1) { Point = point; }
        public bool IsNull => false;
        public Point3d Point { get; }
    }
}
