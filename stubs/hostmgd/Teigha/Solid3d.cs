// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// A Solid3d is a closed polyhedron (curved primitives faceted, see SolidMesher) whose volume, centroid,
// extents and B-rep come from that mesh. Booleans and slices are BSP booleans on the mesh; offsets and
// shells move facet planes. Fillets and chamfers keep the mesh and record what was asked.
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

public enum BooleanOperationType { Join, Intersection, Subtract, BoolSubtract = Subtract }
public enum SubentityType { Null, Face, Edge, Vertex }

public readonly struct SubentityId
{
    public SubentityId(SubentityType type, IntPtr index) { Type = type; IndexPtr = index; }
    public SubentityType Type { get; }
    public IntPtr IndexPtr { get; }
}

public readonly struct FullSubentityPath
{
    readonly ObjectId[]? _ids;
    public FullSubentityPath(ObjectId[] ids, SubentityId subentId) { _ids = ids; SubentId = subentId; }
    public ObjectId[] GetObjectIds() => (ObjectId[])(_ids ?? Array.Empty<ObjectId>()).Clone();
    public SubentityId SubentId { get; }
    public bool IsNull => _ids is null;
}

public readonly struct Solid3dMassProperties
{
    internal Solid3dMassProperties(double volume, Point3d centroid) { Volume = volume; Centroid = centroid; }
    public double Volume { get; }
    public Point3d Centroid { get; }
}

public class SweepOptions : IDisposable { public void Dispose() { } }
public class RevolveOptions : IDisposable { public void Dispose() { } }

public sealed class LoftOptions : IDisposable
{
    internal LoftOptions(bool ruled, bool closed) { Ruled = ruled; Closed = closed; }
    public bool Ruled { get; }
    public bool Closed { get; }
    public void Dispose() { }
}

public class LoftOptionsBuilder
{
    public bool Closed { get; set; }
    public bool NoTwist { get; set; }
    public bool AlignDirection { get; set; }
    public bool Simplify { get; set; }
    public bool Ruled { get; set; }
    public LoftOptions ToLoftOptions() => new(Ruled, Closed);
}

/// <summary>An edit a kernel would compute and this stand-in only records: the operation, its subentities and values.</summary>
internal sealed record SolidRequest(string Operation, long[] Subentities, double[] Values);

public class Solid3d : Entity
{
    SolidBody? _body;
    List<SolidRequest> _requests = new();
    public Solid3d() { }

    internal SolidBody? Body => _body;
    public bool IsNull => _body is null || _body.IsEmpty;
    public bool RecordHistory { get; set; }
    public bool ShowHistory { get; set; }
    public ObjectId MaterialId { get; set; }
    /// <summary>How many edits the body has had.</summary>
    public int NumChanges { get; private set; }

    void Set(SolidBody? body) { UpgradeOpen(); _body = body; NumChanges++; }
    SolidBody Need => IsNull ? throw new Runtime.Exception(ErrorStatus.InvalidInput, "The solid is empty.") : _body!;
    static Runtime.Exception Invalid(string message) => new(ErrorStatus.InvalidInput, message);

    public Solid3dMassProperties MassProperties => new(Need.Mass.Volume, Need.Mass.Centroid);
    protected override IEnumerable<Point3d> ExtentPoints() => _body?.Points ?? Array.Empty<Point3d>();
    public override void TransformBy(Matrix3d transform) { if (_body is not null) Set(_body.Transform(transform)); }

    public void CreateBox(double lengthAlongX, double lengthAlongY, double lengthAlongZ) => Set(SolidMesher.Box(lengthAlongX, lengthAlongY, lengthAlongZ));
    public void CreateWedge(double lengthAlongX, double lengthAlongY, double lengthAlongZ) => Set(SolidMesher.Wedge(lengthAlongX, lengthAlongY, lengthAlongZ));
    public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius) => Set(SolidMesher.Frustum(height, xRadius, yRadius, topXRadius));
    public void CreatePyramid(double height, int sides, double radius, double topRadius) => Set(SolidMesher.Pyramid(height, sides, radius, topRadius));
    public void CreateSphere(double radius) => Set(SolidMesher.Sphere(radius));
    public void CreateTorus(double majorRadius, double minorRadius) => Set(SolidMesher.Torus(majorRadius, minorRadius));

    /// <summary>Extrudes a closed planar curve or a region along the direction.</summary>
    public void CreateExtrudedSolid(Entity profile, Vector3d direction, SweepOptions sweepOptions)
    {
        if (direction.IsZeroLength()) throw Invalid("The extrusion direction is zero.");
        Set(SolidMesher.FromProfile(profile, (loop, _) => SolidMesher.Extrude(loop, direction)));
    }
    /// <summary>Turns the profile by startAngle about the axis, then revolves it through revolveAngle (radians).</summary>
    public void CreateRevolvedSolid(Entity profile, Point3d axisPoint, Vector3d axisDirection, double revolveAngle, double startAngle, RevolveOptions revolveOptions)
        => Set(SolidMesher.FromProfile(profile, (loop, _) => SolidMesher.Revolve(loop, axisPoint, axisDirection, revolveAngle, startAngle)));
    /// <summary>Sweeps the profile along the path, its centre moved to the path start and its plane across it.</summary>
    public void CreateSweptSolid(Entity sweepEntity, Entity sweepPath, SweepOptions sweepOptions)
    {
        var path = SolidMesher.Sample(sweepPath as Curve ?? throw new Runtime.Exception(ErrorStatus.WrongObjectType, "A sweep path is a curve."), out bool closed);
        var points = closed ? path.P.Append(path.P[0]).ToArray() : path.P;
        var centre = SolidMesher.AreaCentre(SolidMesher.Profile(sweepEntity).loops[0].P);
        Set(SolidMesher.FromProfile(sweepEntity, (loop, normal) => SolidMesher.Sweep(loop, normal, centre, points)));
    }
    /// <summary>Lofts through closed section curves in order; guide curves and a path are not followed.</summary>
    public void CreateLoftedSolid(Entity[] crossSectionCurves, Entity[] guideCurves, Entity? pathCurve, LoftOptions loftOptions)
    {
        if (guideCurves.Length > 0 || pathCurve is not null) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Lofts along guides or a path are not supported.");
        var loops = crossSectionCurves.Select(c => SolidMesher.Profile(c).loops is { Count: 1 } l ? l[0] : throw Invalid("Each loft section is one closed curve.")).ToList();
        Set(SolidMesher.Loft(loops, loftOptions.Ruled, loftOptions.Closed));
    }

    /// <summary>Unites, intersects or subtracts the other solid, which is left empty. An empty result leaves this solid empty.</summary>
    public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
    {
        if (ReferenceEquals(solid, this)) throw Invalid("A solid cannot be combined with itself.");
        var result = _body is null || solid._body is null ? (operation == BooleanOperationType.Join ? _body ?? solid._body : operation == BooleanOperationType.Intersection ? null : _body)
            : SolidCsg.Apply(_body, solid._body, operation);
        Set(result); solid.Set(null);
    }

    /// <summary>Keeps the part behind the plane (against its normal); returns the part in front as a new solid when asked, or null.</summary>
    public Solid3d? Slice(Plane plane, bool getOtherHalf)
    {
        var body = Need;
        var back = SolidCsg.Apply(body, SolidMesher.HalfSpace(body, plane.PointOnPlane, plane.Normal), BooleanOperationType.Intersection);
        var front = getOtherHalf ? SolidCsg.Apply(body, SolidMesher.HalfSpace(body, plane.PointOnPlane, -plane.Normal), BooleanOperationType.Intersection) : null;
        Set(back);
        if (!getOtherHalf) return null;
        var other = new Solid3d(); other._body = front; other.SetPropertiesFrom(this);
        return other;
    }

    /// <summary>The region where the plane cuts the solid; empty when it misses.</summary>
    public Region GetSection(Plane plane) => new(SolidMesher.Section(Need, plane.PointOnPlane, plane.Normal), plane.Normal);

    /// <summary>Grows (positive) or shrinks (negative) the whole body by moving every face along its normal.</summary>
    public void OffsetBody(double offsetDistance) => Set(SolidMesher.Offset(Need, _ => offsetDistance));

    /// <summary>
    /// Hollows the body to a wall of |offsetDistance|, inside the surface for a negative distance and
    /// outside for a positive one, opening the given faces.
    /// </summary>
    public void ShellBody(SubentityId[] faceSubentityIds, double offsetDistance)
    {
        var body = Need; var open = faceSubentityIds.Select(id => Face(id)).ToHashSet(); double w = Math.Abs(offsetDistance);
        if (w == 0) throw Invalid("A shell needs a thickness.");
        var outer = SolidMesher.Offset(body, tag => open.Contains(tag) ? 0 : Math.Max(offsetDistance, 0));
        var inner = SolidMesher.Offset(body, tag => open.Contains(tag) ? w + Math.Max(offsetDistance, 0) : Math.Min(offsetDistance, 0));
        Set(SolidCsg.Apply(outer, inner, BooleanOperationType.Subtract) ?? throw new Runtime.Exception(ErrorStatus.GeneralModelingFailure, "The shell leaves no body."));
    }

    public void FilletEdges(SubentityId[] edgeSubentityIds, DoubleCollection radius, DoubleCollection startSetback, DoubleCollection endSetback)
    {
        if (edgeSubentityIds.Length == 0 || radius.Count != edgeSubentityIds.Length || radius.Any(r => !(r > 0))) throw Invalid("Each edge needs a positive radius.");
        Record("fillet", edgeSubentityIds.Select(Edge).ToArray(), radius.Concat(startSetback).Concat(endSetback));
    }
    public void ChamferEdges(SubentityId[] edgeSubentityIds, SubentityId baseFaceSubentityId, double baseDist, double otherDist)
    {
        int face = Face(baseFaceSubentityId); var edges = edgeSubentityIds.Select(Edge).ToArray();
        if (edges.Length == 0 || !(baseDist > 0 && otherDist > 0)) throw Invalid("A chamfer needs edges and positive distances.");
        if (edges.Any(e => Need.Topology.Edges[e - 1] is var edge && edge.FaceA != face && edge.FaceB != face)) throw Invalid("Each chamfered edge must bound the base face.");
        Record("chamfer", edges.Prepend(face).ToArray(), new[] { baseDist, otherDist });
    }
    /// <summary>Records the faces a curve lies on (sampled at 33 points); the mesh keeps its shape. A curve on no face is refused.</summary>
    public void ImprintEntity(Entity imprintEntity)
    {
        if (imprintEntity is not Curve curve) throw Invalid("Only curves can be imprinted.");
        var body = Need;
        var points = Enumerable.Range(0, 33).Select(i => curve.PointAt(curve.StartParam + (curve.EndParam - curve.StartParam) * i / 32)).ToArray();
        var faces = body.Facets.Where(f => points.Any(p => OnFacet(f.P, p, body.Eps))).Select(f => f.Tag).Distinct().ToArray();
        if (faces.Length == 0) throw Invalid("The curve touches no face of the solid.");
        Record("imprint", faces, []);
    }
    /// <summary>Within eps of the facet's plane and inside its polygon (even-odd rule in the plane).</summary>
    static bool OnFacet(Point3d[] facet, Point3d p, double eps)
    {
        var n = SolidBody.Newell(facet).GetNormal();
        if (Math.Abs((p - facet[0]).DotProduct(n)) > eps) return false;
        Vector3d x = (facet[1] - facet[0]).GetNormal(), y = n.CrossProduct(x);
        (double u, double v) At(Point3d q) => ((q - facet[0]).DotProduct(x), (q - facet[0]).DotProduct(y));
        var (pu, pv) = At(p); bool inside = false;
        for (int i = 0, j = facet.Length - 1; i < facet.Length; j = i++)
        {
            var (au, av) = At(facet[i]); var (bu, bv) = At(facet[j]);
            if ((av > pv) != (bv > pv) && pu < (bu - au) * (pv - av) / (bv - av) + au) inside = !inside;
        }
        return inside || facet.Select((q, i) => (q, r: facet[(i + 1) % facet.Length])).Any(s => (s.r - s.q).CrossProduct(p - s.q).Length <= eps * Math.Max(1, (s.r - s.q).Length) && (p - s.q).DotProduct(s.r - p) >= -eps);
    }
    void Record(string operation, int[] ids, IEnumerable<double> values) { UpgradeOpen(); _requests.Add(new(operation, ids.Select(i => (long)i).ToArray(), values.ToArray())); NumChanges++; }
    int Face(SubentityId id) => id.Type == SubentityType.Face && Need.Topology.Faces.ContainsKey((int)id.IndexPtr) ? (int)id.IndexPtr : throw Invalid("No such face.");
    int Edge(SubentityId id) => id.Type == SubentityType.Edge && id.IndexPtr.ToInt64() is var i && i >= 1 && i <= Need.Topology.Edges.Count ? (int)i : throw Invalid("No such edge.");

    /// <summary>A new curve, in no database, along the edge: a Line, Circle or Arc when the edge is one, else a spline through its points.</summary>
    public Entity CopyEdge(SubentityId subentId) => Teigha.BoundaryRepresentation.EdgeShape.Of(Need.Topology.Edges[Edge(subentId) - 1], Need.Eps).ToCurve();

    public void SetPropertiesFrom(Entity entity)
    {
        Color = entity.Color; LayerId = entity.LayerId; LinetypeId = entity.LinetypeId; LinetypeScale = entity.LinetypeScale;
        LineWeight = entity.LineWeight; Transparency = entity.Transparency; Visible = entity.Visible; Material = entity.Material;
        if (entity is Solid3d solid) MaterialId = solid.MaterialId;
    }

    /// <summary>
    /// The new solid takes this one's place in the database: the resident object (this handle) gets its
    /// body, history flags and entity properties, and the new object gets what this one had. This
    /// object's XData stays unless keepXData is false; its extension dictionary always stays.
    /// </summary>
    public void HandOverTo(DBObject newObject, bool keepXData, bool keepExtDict)
    {
        if (ObjectId.IsNull || newObject is not Solid3d other || !other.ObjectId.IsNull) throw Invalid("Hand over a resident solid to a new one.");
        UpgradeOpen();
        (_body, other._body) = (other._body, _body); (_requests, other._requests) = (other._requests, _requests);
        (RecordHistory, other.RecordHistory) = (other.RecordHistory, RecordHistory); (ShowHistory, other.ShowHistory) = (other.ShowHistory, ShowHistory);
        var mine = (Solid3d)Clone(); SetPropertiesFrom(other); other.SetPropertiesFrom(mine);
        if (!keepXData) (XData, other.XData) = (other.XData, XData);
        NumChanges++;
    }
}
