// Stands in for nanoCAD's managed API (Multicad.Mc3D): nanoCAD is not on these machines.
// A body (Mc3dSolid) keeps its part contents as an ordered list of history items; each item keeps
// its parameters (numeric ones in document variables) and the ids it depends on. An update rebuilds
// the body's Solid3d from them (PartBuild).
using Multicad.Constants;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Teigha.DatabaseServices;

namespace Multicad.Constants
{
    public enum McItemStatus { Ok, NeedUpdate, Error, Erased }
}

namespace Multicad.Mc3D
{
    public enum PartFeatureOperation { OperAdd, OperCut }
    public enum StatusSeverity { Error }
    public sealed record StatusRecord(StatusSeverity Severity, string Description);
    public sealed class StatusInfo { internal StatusInfo(List<StatusRecord> records) { Records = records; } public List<StatusRecord> Records { get; } }

    /// <summary>A reference to a geometric input (an edge, face, axis, path curve) by id.</summary>
    public class McGeomParam : ICloneable
    {
        public McObjectId ID { get; set; }
        public bool IsNull => ID.IsNull;
        public object Clone() => new McGeomParam { ID = ID };
    }

    public sealed class ArrayElementIndex
    {
        public ArrayElementIndex(int index1, int index2) { Index1 = index1; Index2 = index2; }
        public int Index1 { get; }
        public int Index2 { get; }
    }

    /// <summary>An item of a body's model history (or of the document's history when it has no host body).</summary>
    public abstract class HistoryItem : McEntity
    {
        internal string _name = "";
        internal McItemStatus _status;
        internal bool _suppressed, _beyondEnd;
        internal McObjectId _host;
        public string Name { get => _name; set => _name = value; }
        public McItemStatus Status => _status;
        public bool IsSuppressed { get => _suppressed; set { _suppressed = value; _status = McItemStatus.NeedUpdate; } }
        public bool IsBeyondEndOfPart => _beyondEnd;
        public McObjectId HostSolidID => _host;
        internal Mc3dSolid? Host => _host.GetObject() as Mc3dSolid;
        public StatusInfo StatusInfo => new(_status == McItemStatus.Error ? [new(StatusSeverity.Error, "An input of the item is missing or erased.")] : []);
        /// <summary>The item right before this one in its body's history.</summary>
        public McObjectId OrderObjBefore => Host?._contents is { } list && list.IndexOf(ID) is > 0 and var i ? list[i - 1] : McObjectId.Null;
        /// <summary>Moves the item right after the given one (or first for a null id) in its body's history.</summary>
        public bool SetOrderObjBefore(McObjectId before, bool keepDependencies)
        {
            var list = Host?._contents;
            if (list is null || !list.Contains(ID) || !before.IsNull && (!list.Contains(before) || before == ID)) return false;
            list.Remove(ID); list.Insert(before.IsNull ? 0 : list.IndexOf(before) + 1, ID);
            return true;
        }
        /// <summary>The ids the item is built from.</summary>
        internal virtual IEnumerable<McObjectId> Inputs() => [];
        public List<McObjectId> GetCriticalDependsOn() => Inputs().Where(x => !x.IsNull).Distinct().ToList();
        /// <summary>Its predecessor in the history, then its inputs.</summary>
        public List<McObjectId> GetDependsOn(bool recursive, bool forWrite)
        {
            var result = new List<McObjectId>();
            var queue = new Queue<McObjectId>([ID]);
            while (queue.Count > 0)
                if (queue.Dequeue().GetObject() is HistoryItem item)
                    foreach (var id in new[] { item.OrderObjBefore }.Concat(item.Inputs()))
                        if (!id.IsNull && id != ID && !result.Contains(id)) { result.Add(id); if (recursive) queue.Enqueue(id); }
            return result;
        }
        public List<McObjectId> GetDependent() => ID.Store!.Objects.OfType<HistoryItem>()
            .Where(o => o._status != McItemStatus.Erased && o.GetDependsOn(false, false).Contains(ID)).Select(o => o.ID).ToList();
        public List<McObjectId> GetAllDependent(bool forWrite)
        {
            var result = new List<McObjectId>();
            for (var i = -1; i < result.Count; i++)
                foreach (var d in (i < 0 ? this : (HistoryItem)result[i].GetObject()!).GetDependent())
                    if (d != ID && !result.Contains(d)) result.Add(d);
            return result;
        }
        /// <summary>An item whose inputs are gone is in error; a rebuild clears pending changes.</summary>
        internal override void UpdateCore()
        {
            base.UpdateCore();
            if (_status == McItemStatus.Erased) return;
            _status = Inputs().All(x => x.IsNull || x.Sub != 0 || x.GetObject() is not HistoryItem { Status: McItemStatus.Erased }) ? McItemStatus.Ok : McItemStatus.Error;
        }
        internal override bool EraseCore()
        {
            if (_status == McItemStatus.Erased) return false;
            if (!EntityId.IsNull) base.EraseCore();
            _status = McItemStatus.Erased;
            Host?._contents.Remove(ID);
            return true;
        }
        /// <summary>Reads a numeric parameter kept in a document variable (angles: degrees there, radians here).</summary>
        internal double Get(McObjectId variable, bool angle = false) => (Document?.Value(variable) ?? double.NaN) * (angle ? Math.PI / 180 : 1);
        internal void Set(McObjectId variable, double value, bool angle = false)
        {
            var v = Document?.Variables.GetValueOrDefault(variable) ?? throw new InvalidOperationException("The parameter has no variable.");
            Document!.GetDocumentVariablesManager(default).SetVariableExpression(variable, McDocument.Num(angle ? value * 180 / Math.PI : value));
            _status = McItemStatus.NeedUpdate;
        }
        internal McObjectId Variable(double value, bool angle = false) => Document!.AddVariable(ID, angle ? value * 180 / Math.PI : value, angle);
    }

    public abstract class FeatureEntity : HistoryItem
    {
        public PartFeatureOperation PartOperation { get; set; }
    }

    /// <summary>A solid body with its model history. Its database entity is a Solid3d.</summary>
    public class Mc3dSolid : HistoryItem
    {
        internal List<McObjectId> _contents = new();
        internal McObjectId _booleanHost;
        /// <summary>The name of each B-rep face of the rebuilt solid, and the gs marker each face or edge name keeps.</summary>
        internal Dictionary<int, string>? _faceNames;
        internal Dictionary<string, long> _markers = new();
        internal long _faceCount, _edgeCount;
        /// <summary>A name's marker for the life of the body: faces 4n+1, edges 4n+2, numbered as they first appear.</summary>
        internal long Marker(string name, byte kind) => _markers.TryGetValue(name, out var m) ? m : _markers[name] = 4 * (kind == 1 ? ++_faceCount : ++_edgeCount) + kind;
        internal override Entity CreateHostEntity() => new Solid3d();
        public List<McObjectId> GetPartContents(bool withSubItems) => _contents.ToList();
        public McObjectId LastPartItemID => _contents.Count == 0 ? McObjectId.Null : _contents[^1];
        public McObjectId HostBooleanFeatureID => _booleanHost;
        public SolidBody? GetSolidBody() => EntityId.IsNull || EntityId.IsErased ? null : new(McTopology.Of(ID));
        internal override bool EraseCore()
        {
            if (!base.EraseCore()) return false;
            foreach (var id in _contents) if (id.GetObject() is HistoryItem item) item._status = McItemStatus.Erased;
            return true;
        }
        internal override void UpdateCore() { PartBuild.Run(this); base.UpdateCore(); Touch(); }
        /// <summary>A rebuilt part changes its drawing entity: the body's Solid3d is opened for write, so its commit reports it modified.</summary>
        void Touch()
        {
            if (EntityId.IsNull || EntityId.IsErased) return;
            var manager = EntityId.Database.TransactionManager;
            if (manager.TopTransaction is { } top) { top.GetObject(EntityId, OpenMode.ForWrite, false, true); return; }
            using var tx = manager.StartTransaction();
            tx.GetObject(EntityId, OpenMode.ForWrite, false, true);
            tx.Commit();
        }
        /// <summary>Rebuilds the part from its history; false when an unsuppressed item is in error.</summary>
        public bool RebuildPart()
        {
            UpdateCore();
            return _contents.Select(id => id.GetObject()).OfType<HistoryItem>().All(i => i._suppressed || i._status == McItemStatus.Ok);
        }
        /// <summary>Changes the body's Solid3d in its own transaction.</summary>
        internal void Edit(Action<Solid3d> change)
        {
            if (!EntityId.IsNull && !EntityId.IsErased) ID.Store!.Write(tx => change((Solid3d)tx.GetObject(EntityId, OpenMode.ForWrite)));
        }
        /// <summary>Appends a new item at the end of the history, hosted by this body in its document.</summary>
        internal T Append<T>(T item) where T : HistoryItem
        {
            item._host = ID; item.DocId = DocId; item.ParentCore = ID;
            _contents.Add(item.ID);
            return item;
        }
        /// <summary>An origin plane of another document stands for this part's own origin plane of that kind.</summary>
        internal McObjectId OwnOrigin(McObjectId plane) => plane.GetObject() is WorkPlane { _host.IsNull: true, Document: { } other } && other.ID != DocId
            && Array.IndexOf(other.Gcs, plane) is >= 0 and var i && Document is { } own ? own.Get3dHistory().GetGCSElement((GCSElementType)i).ID : plane;
        bool Owns(McObjectId id) => id.Sub != 0 ? new McObjectId(id.Doc, id.Key) == ID : _contents.Contains(id);
        /// <summary>A sketch on the plane at the end of the history; its curves are added in sketch coordinates.</summary>
        public PlanarSketch AddPlanarSketch(Plane3d plane) => Append(new PlanarSketch { _plane = new(plane.Origin, plane.DirU, plane.DirV) });
        /// <summary>A profile of a sketch of this body that holds curves.</summary>
        public SketchProfile? AddSketchProfile(McObjectId sketch) =>
            sketch.GetObject() is PlanarSketch { _items.Count: > 0 } && Owns(sketch) ? Append(new SketchProfile { _sketch = sketch }) : null;
        /// <summary>A blind extrusion of a profile of this body; its distances and taper angles live in document variables.</summary>
        public ExtrudeFeature? AddExtrudeFeature(McObjectId profile, double distance, FeatureDirection direction)
        {
            if (profile.GetObject() is not SketchProfile || !Owns(profile) || !(distance > 0) || !double.IsFinite(distance)) return null;
            var f = Append(new ExtrudeFeature { _profile = profile, Direction = direction });
            (f._distance, f._taper, f._distance2, f._taper2) = (f.Variable(distance), f.Variable(0, true), f.Variable(0), f.Variable(0, true));
            return f;
        }

        /// <summary>A work plane offset along the normal of a work plane or planar face; the offset lives in a document variable.</summary>
        public WorkPlane? AddWorkPlane(McObjectId basePlane, double offset)
        {
            basePlane = OwnOrigin(basePlane);
            if (WorkPlane.PlaneOf(basePlane) is null || basePlane.IsFace && !Owns(basePlane) || !double.IsFinite(offset)) return null;
            var plane = Append(new WorkPlane { DefinitionType = WPLDefinitionType.eDefParameterized, _definition = [new McGeomParam { ID = basePlane }] });
            plane._param = plane.Variable(offset);
            return plane;
        }

        public LoftFeature? AddLoftFeature(McObjectId profile, McObjectId[] sections)
        {
            var all = sections.Prepend(profile).ToList();
            return all.All(s => s.GetObject() is SketchProfile && Owns(s)) ? Append(new LoftFeature { _sections = all }) : null;
        }
        public ExtrudeAlongPathFeature? AddExtrudeAlongPathFeature(McObjectId profile, List<McGeomParam> path)
        {
            if (profile.GetObject() is not SketchProfile || path.Count == 0 || path.Any(p => p.IsNull)) return null;
            var f = Append(new ExtrudeAlongPathFeature { ProfileID = profile, _path = path.Select(p => (McGeomParam)p.Clone()).ToList() });
            f._taper = f.Variable(0, true);
            return f;
        }
        public HoleFeature? AddHoleFeature(HoleFeatureType type, IppDefinition placement)
        {
            if (!Owns(placement.TargetPlaneId)) return null;
            var hole = Append(new HoleFeature { _type = type, _placement = (IppDefinition)placement.Clone() });
            hole.BindOffsets();
            return hole;
        }
        public ThreadFeature? AddThreadFeature(McObjectId face, bool right)
        {
            if (!Owns(face) || !face.IsFace) return null;
            var t = Append(new ThreadFeature { ThreadFaceId = face, IsRight = right });
            (t._pitch, t._length) = (t.Variable(1), t.Variable(0));
            return t;
        }
        public CircularPatternFeature? AddCircularPatternFeature(McObjectId[] sources, McGeomParam axis, int count, double angle)
        {
            if (sources.Length == 0 || !sources.All(Owns) || axis.IsNull || count < 1) return null;
            var p = Append(new CircularPatternFeature { _sources = sources.ToList(), _axis = (McGeomParam)axis.Clone() });
            (p._count, p._angle) = (p.Variable(count), p.Variable(angle, true));
            return p;
        }
        public MirrorFeature? AddMirrorFeature(McObjectId[] sources, McObjectId plane) =>
            sources.Length != 0 && sources.All(Owns) && plane.GetObject() is WorkPlane ? Append(new MirrorFeature { _sources = sources.ToList(), _plane = plane }) : null;
        public RectangularPatternFeature? AddRectangularPatternFeature(McObjectId[] sources, McGeomParam direction1, int count1, double step1, McGeomParam? direction2, int count2, double step2)
        {
            if (sources.Length == 0 || !sources.All(Owns) || direction1.IsNull || count1 < 1 || count2 < 1 || !double.IsFinite(step1 + step2)) return null;
            var p = Append(new RectangularPatternFeature { _sources = sources.ToList(), _directions = new[] { direction1, direction2 }.OfType<McGeomParam>().Where(d => !d.IsNull).Select(d => (McGeomParam)d.Clone()).ToList() });
            (p._sizeX, p._stepX, p._sizeY, p._stepY) = (p.Variable(count1), p.Variable(step1), p.Variable(count2), p.Variable(step2));
            return p;
        }
        /// <summary>Hollows the body to a wall of the thickness, opening the faces (inside for Forward, outside for Reverse).</summary>
        public ThicknessFeature? AddThicknessFeature(List<McObjectId> openFaces, double thickness, FeatureDirection direction)
        {
            if (!(thickness > 0) || !openFaces.All(f => f.IsFace && Owns(f))) return null;
            var t = Append(new ThicknessFeature { _openFaces = openFaces.ToList(), Direction = direction });
            t._thickness = t.Variable(thickness);
            return t;
        }
        /// <summary>Turns the body about the world X, Y and Z axes through the origin (radians, applied in that order).</summary>
        public AssocRotateFeature AddAssocRotateFeature(double x, double y, double z)
        {
            var r = Append(new AssocRotateFeature());
            (r._x, r._y, r._z) = (r.Variable(x, true), r.Variable(y, true), r.Variable(z, true));
            return r;
        }
        /// <summary>Revolves a profile of this body about an axis (an edge, a work axis or a drawing line, which joins the contents as a source).</summary>
        public RevolveFeature? AddRevolveFeature(McObjectId profile, McGeomParam axis, double angle)
        {
            if (profile.GetObject() is not SketchProfile || !Owns(profile) || axis.IsNull || !(angle > 0 && angle <= 2 * Math.PI + 1e-12)) return null;
            if (axis.ID.Sub == 0 && axis.ID.GetObject() is not HistoryItem && !_contents.Contains(axis.ID)) _contents.Add(axis.ID);
            var f = Append(new RevolveFeature { _profile = profile, _axis = (McGeomParam)axis.Clone(), IsFull = angle >= 2 * Math.PI - 1e-12 });
            (f._angle, f._angle2) = (f.Variable(angle, true), f.Variable(0, true));
            return f;
        }
        public FilletFeature? AddFilletFeature(List<McObjectId> edges, double radius) => EdgeFeature(() => new FilletFeature(), edges, radius);
        public ChamferFeature? AddChamferFeature(List<McObjectId> edges, double distance) => EdgeFeature(() => new ChamferFeature(), edges, distance);
        T? EdgeFeature<T>(Func<T> make, List<McObjectId> edges, double size) where T : EdgeFeature
        {
            if (edges.Count == 0 || size <= 0 || !edges.All(e => e.IsEdge && Owns(e))) return null;
            var feature = Append(make());
            feature._edges = edges.ToList();
            feature._size = feature.Variable(size);
            return feature;
        }
    }

    /// <summary>A plain Solid3d that has no MultiCAD model history.</summary>
    public class Mc3dAlienSolid : Mc3dSolid { }

    /// <summary>The faces and edges of a body by gs marker.</summary>
    public sealed class SolidBody
    {
        readonly List<McTopology.Subent> _items;
        internal SolidBody(List<McTopology.Subent> items) { _items = items; }
        public long[] GetFaces() => _items.Where(s => s.Kind == 1).Select(s => s.Marker).ToArray();
        public long[] GetEdges() => _items.Where(s => s.Kind == 2).Select(s => s.Marker).ToArray();
    }

    /// <summary>
    /// Faces and edges of a body's Solid3d by gs marker, with their geometry: planes, cylinders found
    /// from a face's equal coaxial arcs, lines and arcs. A rebuilt body names its faces (PartBuild) and
    /// an edge goes by the names of its two faces, so each keeps its marker while it exists; a solid
    /// without names numbers them by B-rep id (face 4n+1, edge 4n+2). The feature a face's name starts
    /// with made it; otherwise the body stands as its maker.
    /// </summary>
    internal static class McTopology
    {
        internal sealed record Subent(long Marker, byte Kind, FEVGeometryType Type, object? Value, long[] Links, McObjectId Creator,
            Teigha.Geometry.Vector3d Out = default, Teigha.Geometry.Point3d Mid = default)
        {
            internal FEVGeometry Geometry() => new(Type, Value);
        }
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Solid3d, Tuple<string, List<Subent>>> Cache = new();
        internal static Subent? Find(McObjectId body, long marker) => Of(body).FirstOrDefault(s => s.Marker == marker);
        internal static List<Subent> Of(McObjectId body)
        {
            if (PartBuild.Of(body) is { } build) return build.Topology;
            var entity = body.GetObject() is McEntity e ? e.EntityId : body.Store is { } store && store.Db.TryGetObjectId(new Handle(body.Key), out var id) ? id : ObjectId.Null;
            if (entity.IsNull || entity.IsErased || entity.Read() is not Solid3d { IsNull: false } solid) return [];
            var mass = solid.MassProperties;
            var key = FormattableString.Invariant($"{solid.NumChanges}|{mass.Volume:R}|{mass.Centroid}");
            if (Cache.TryGetValue(solid, out var hit) && hit.Item1 == key) return hit.Item2;
            var list = Compute(solid, body, (body.GetObject() as Mc3dSolid)?._faceNames);
            Cache.AddOrUpdate(solid, Tuple.Create(key, list));
            return list;
        }
        static Point3d P(Teigha.Geometry.Point3d p) => new(p.X, p.Y, p.Z);
        static Vector3d V(Teigha.Geometry.Vector3d v) => new(v.X, v.Y, v.Z);
        internal static List<Subent> Compute(Solid3d solid, McObjectId body, Dictionary<int, string>? names)
        {
            using var brep = new Teigha.BoundaryRepresentation.Brep(solid);
            static int Id(Teigha.BoundaryRepresentation.BrepEntity x) => (int)x.SubentityPath.SubentId.IndexPtr;
            var faces = brep.Faces.ToDictionary(Id, f => (f.Surface, f.IsOrientToSurface, Edges: f.Loops.SelectMany(l => l.Edges).Select(Id).Distinct().ToArray()));
            var owner = body.GetObject() as Mc3dSolid;
            if (owner is null || names is null || !faces.Keys.All(names.ContainsKey)) names = null;
            var edges = brep.Edges.Select(edge => (Id: Id(edge), Faces: faces.Where(f => f.Value.Edges.Contains(Id(edge))).Select(f => f.Key).ToArray(), Shape: solid.CopyEdge(edge.SubentityPath.SubentId) switch
            {
                Line l => (FEVGeometryType.eFEVLine, (object?)new LineSeg3d(P(l.StartPoint), P(l.EndPoint))),
                Circle c => (FEVGeometryType.eFEVArc, new CircArc3d(P(c.Center), V(c.Normal), V(c.Normal.GetPerpendicularVector()), c.Radius, 0, 2 * Math.PI)),
                Arc a => (FEVGeometryType.eFEVArc, new CircArc3d(P(a.Center), V(a.Normal), V(a.Normal.GetPerpendicularVector()), a.Radius, a.StartAngle, a.StartAngle + a.TotalAngle)),
                _ => (FEVGeometryType.eFEVOther, null)
            })).ToList();
            long Face(int id) => names is null ? 4L * id + 1 : owner!.Marker(names[id], 1);
            var seen = new Dictionary<string, int>();
            var edgeMarkers = edges.ToDictionary(e => e.Id, e =>
            {
                if (names is null) return 4L * e.Id + 2;
                var pair = string.Join("|", e.Faces.Select(f => names[f]).Order(StringComparer.Ordinal));
                return owner!.Marker($"{pair}#{seen[pair] = seen.GetValueOrDefault(pair) + 1}", 2);
            });
            McObjectId Creator(int face) => names?[face] is { } n && long.TryParse(n[..n.IndexOfAny([':', '/'])], out var k) && new McObjectId(body.Doc, k).GetObject() is HistoryItem ? new(body.Doc, k) : body;
            var list = edges.Select(e => new Subent(edgeMarkers[e.Id], 2, e.Shape.Item1, e.Shape.Item2, e.Faces.Select(Face).ToArray(), body)).ToList();
            foreach (var (id, (surface, orient, edgeIds)) in faces)
            {
                var arcs = edgeIds.Select(i => edges.First(x => x.Id == i).Shape.Item2).OfType<CircArc3d>().ToList();
                object? value = surface is Teigha.Geometry.Plane p ? new Plane3d(P(p.PointOnPlane), V(p.Normal)) : null;
                if (value is null && arcs.Count >= 2 && arcs.MaxBy(a => a.Center.DistanceTo(arcs[0].Center)) is var far && far!.Center.DistanceTo(arcs[0].Center) > 1e-9
                    && (far.Center - arcs[0].Center).GetNormal() is var axis && arcs.All(a => Math.Abs(a.Radius - arcs[0].Radius) <= 1e-6 * a.Radius
                        && a.Normal.CrossProduct(axis).Length <= 1e-6 && (a.Center - arcs[0].Center).CrossProduct(axis).Length <= 1e-6 * a.Radius))
                    value = new Cylinder3d(arcs[0].Center, axis, arcs[0].Radius, far.Center.DistanceTo(arcs[0].Center));
                var ends = edgeIds.Select(i => edges.First(x => x.Id == i).Shape.Item2).OfType<Curve3d>().SelectMany(c => new[] { c.StartPoint, c.EndPoint }).ToList();
                var mid = ends.Count == 0 ? default : new Teigha.Geometry.Point3d(ends.Average(q => q.X), ends.Average(q => q.Y), ends.Average(q => q.Z));
                list.Add(new(Face(id), 1, value switch { Plane3d => FEVGeometryType.eFEVPlane, Cylinder3d => FEVGeometryType.eFEVCylinder, _ => FEVGeometryType.eFEVOther }, value,
                    edgeIds.Select(i => edgeMarkers[i]).ToArray(), Creator(id), surface is Teigha.Geometry.Plane q ? (orient ? q.Normal : -q.Normal) : default, mid));
            }
            return list;
        }
    }
}
