// Stands in for nanoCAD's managed API (Multicad.Mc3D, Multicad.DatabaseServices.Constraints): nanoCAD is not on these machines.
// A planar sketch keeps its curves in sketch coordinates and its 2D constraints; a dimensional
// constraint's value lives in a document variable, and solving applies radius, length and angle
// dimensions to the curves they bind; the lines that meet a moved end keep meeting it.
using Multicad.Constants;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;

namespace Multicad.Mc3D
{
    /// <summary>A sketch curve in sketch coordinates: a line A→B, an arc about A from S to E, or a polyline of such pieces.</summary>
    internal sealed record SketchItem(EntityGeometryType Kind, Point3d A, Point3d B, double R = 0, double S = 0, double E = 0, SketchItem[]? Segments = null, bool Closed = false);

    public class PlanarSketch : HistoryItem
    {
        internal Plane3d _plane = new(Point3d.Origin, Vector3d.ZAxis);
        internal McObjectId _support;
        internal Dictionary<McObjectId, SketchItem> _items = new();
        internal ConstraintNet? _net;
        internal ConstraintNet Net => _net ??= new ConstraintNet(ID);
        public Plane3d Plane => new(_plane.Origin, _plane.DirU, _plane.DirV);
        public McObjectId PlanarEntityID => _support;
        public bool AutoeraseOfInclObjects { get; set; } = true;
        public Point3d TransformPointSketchToWorld(Point3d point) => _plane.ToWorld(point.X, point.Y, point.Z);
        internal override IEnumerable<McObjectId> Inputs() => [_support];

        Curve3d World(SketchItem c) => c.Kind == EntityGeometryType.Line
            ? new LineSeg3d(TransformPointSketchToWorld(c.A), TransformPointSketchToWorld(c.B))
            : new CircArc3d(TransformPointSketchToWorld(c.A), _plane.Normal, _plane.DirU, c.R, c.S, c.E);
        EntityGeometry Geometry(SketchItem c) => c.Kind == EntityGeometryType.Polyline
            ? new(new PolylineGeometry(c.Segments!.Select(World).ToList(), c.Closed)) : new EntityGeometry(World(c));
        public Dictionary<McObjectId, EntityGeometry> GetAllItemsGeometry() => _items.ToDictionary(p => p.Key, p => Geometry(p.Value));
        public EntityGeometry? GetItemGeometry(McObjectId id, bool worldCoordinates) => _items.TryGetValue(id, out var c) ? Geometry(c) : null;
        public bool ContainsObject(McObjectId id) => _items.ContainsKey(id);
        /// <summary>The objects the sketch includes (its curves).</summary>
        public List<McObjectId> GetContainingObjects(bool persistent, bool transient, bool recursive) => _items.Keys.ToList();
        /// <summary>Adds a line, or an arc about center from startAngle to endAngle (radians from DirU about the normal), in sketch coordinates.</summary>
        public McObjectId AddLine(Point3d start, Point3d end) => Add(new(EntityGeometryType.Line, start, end));
        public McObjectId AddArc(Point3d center, double radius, double startAngle, double endAngle) => Add(new(EntityGeometryType.CircArc, center, center, radius, startAngle, endAngle));
        McObjectId Add(SketchItem item) { var id = ID.Store!.NewId(); _items[id] = item; return id; }
        /// <summary>Gives a line or arc new sketch coordinates; false for another kind of element.</summary>
        public bool SetLine(McObjectId id, Point3d start, Point3d end) => Set(id, EntityGeometryType.Line, new(EntityGeometryType.Line, start, end));
        public bool SetArc(McObjectId id, Point3d center, double radius, double startAngle, double endAngle) => Set(id, EntityGeometryType.CircArc, new(EntityGeometryType.CircArc, center, center, radius, startAngle, endAngle));
        bool Set(McObjectId id, EntityGeometryType kind, SketchItem item) { if (_items.GetValueOrDefault(id)?.Kind != kind) return false; _items[id] = item; _status = McItemStatus.NeedUpdate; return true; }
        /// <summary>Removes an element no constraint binds.</summary>
        public bool RemoveObject(McObjectId id) =>
            !Net.Items.Values.Any(c => new[] { c.FirstObject, c.SecondObject, c.ThirdObject }.Any(o => o?.ObjectId == id)) && _items.Remove(id) && (_status = McItemStatus.NeedUpdate) == McItemStatus.NeedUpdate;
        /// <summary>Puts the sketch on a plane, lying on a face or work plane (or on none); its curves keep their sketch coordinates.</summary>
        public bool SetPlane(Plane3d plane, McObjectId planarEntity)
        {
            if (!planarEntity.IsNull && (WorkPlane.PlaneOf(planarEntity) is not { } p || !Coplanar(p, plane))) return false;
            (_plane, _support, _status) = (new(plane.Origin, plane.DirU, plane.DirV), planarEntity, McItemStatus.NeedUpdate);
            return true;
        }
        /// <summary>Binds the frame to two straight edges: origin at the origin edge's start, X axis along the axis edge, normal kept.</summary>
        public bool SetPlane(McObjectId originEdge, McObjectId axisEdge)
        {
            if (Service.GetFEVGeometry(originEdge)?.LineSeg is not { } o || Service.GetFEVGeometry(axisEdge)?.LineSeg is not { } a) return false;
            var (x, n) = ((a.EndPoint - a.StartPoint).GetNormal(), _plane.Normal);
            return Math.Abs(x.DotProduct(n)) <= 1e-9 && SetPlane(new Plane3d(o.StartPoint, x, n.CrossProduct(x)), _support);
        }
        static bool Coplanar(Plane3d a, Plane3d b) => Math.Abs(Math.Abs(a.Normal.DotProduct(b.Normal)) - 1) <= 1e-9 && Math.Abs((b.Origin - a.Origin).DotProduct(a.Normal)) <= 1e-7;
        /// <summary>A sketch follows its support along the normal when the support moves.</summary>
        internal override void UpdateCore()
        {
            base.UpdateCore();
            if (WorkPlane.PlaneOf(_support) is { } p && Math.Abs(Math.Abs(p.Normal.DotProduct(_plane.Normal)) - 1) <= 1e-9)
                _plane = new(_plane.Origin + p.Normal * (p.Origin - _plane.Origin).DotProduct(p.Normal), _plane.DirU, _plane.DirV);
        }

        public bool IsInEditMode => !ID.IsNull && ID.Store!.EditSketch == ID;
        public bool EnterEditMode() { var store = ID.Store!; if (!store.EditSketch.IsNull || _status == McItemStatus.Erased) return false; store.EditSketch = ID; return true; }
        public bool ExitEditMode() { if (!IsInEditMode) return false; ID.Store!.EditSketch = McObjectId.Null; return true; }

        /// <summary>Turns the lines of the relations and applies every dimension to the curves it binds, pass after pass until a whole pass moves nothing;
        /// false when that takes more than a few passes.</summary>
        public bool ApplyConstraints(bool all)
        {
            _status = McItemStatus.NeedUpdate;
            for (var pass = 0; pass < 16; pass++)
            {
                var moved = false;
                foreach (var c in Net.Items.Values.ToList()) if (!c.IsDimensional) moved |= Turn(c);
                foreach (var (id, c) in Net.Items.ToList())
                {
                    if (!c.IsDimensional) continue;
                    var value = Document?.Value(c.VarId) is double v ? v : c.Param;
                    moved |= !(Math.Abs(Measure(c) - value) <= 1e-9 * Math.Max(1, Math.Abs(value)));
                    Apply(c, value);
                    Net.Items[id] = c.With(value);
                }
                if (!moved) return true;
            }
            return false;
        }
        SketchItem? Item(IConstraintObjectInfo? o) => o is null ? null : _items.GetValueOrDefault(o.ObjectId) is { } c && c.Segments is { } s && o.PolylineSegmentIndex >= 0 ? s.ElementAtOrDefault(o.PolylineSegmentIndex) : _items.GetValueOrDefault(o.ObjectId);
        /// <summary>The end, start or center of the referenced curve nearest to its picked point (the start for no pick).</summary>
        static Point3d[] Points(SketchItem c) => c.Kind == EntityGeometryType.Line ? [c.A, c.B] : [c.A + new Vector3d(Math.Cos(c.S), Math.Sin(c.S), 0) * c.R, c.A + new Vector3d(Math.Cos(c.E), Math.Sin(c.E), 0) * c.R, c.A];
        Point3d At(IConstraintObjectInfo o)
        {
            var candidates = Points(Item(o)!);
            if (!double.IsFinite(o.PointRefOnObject.X)) return candidates[0];
            var (u, v) = _plane.ToPlane(o.PointRefOnObject);
            return candidates.MinBy(p => p.DistanceTo(new(u, v, 0)));
        }
        /// <summary>The current value of a dimension on the curves (radians for angles), NaN when it binds no such curves.</summary>
        internal double Measure(ConstraintInfo c)
        {
            var (a, b) = (Item(c.FirstObject), Item(c.SecondObject));
            static double Dir(SketchItem l) => Math.Atan2(l.B.Y - l.A.Y, l.B.X - l.A.X);
            return c.Type switch
            {
                ConstraintType.DimRadial when a?.Kind == EntityGeometryType.CircArc => a.R,
                ConstraintType.DimDiametric when a?.Kind == EntityGeometryType.CircArc => 2 * a.R,
                ConstraintType.DimAngular when a?.Kind == EntityGeometryType.Line && b?.Kind == EntityGeometryType.Line =>
                    Math.Abs(Math.IEEERemainder(Dir(b) - Dir(a), 2 * Math.PI)),
                ConstraintType.DimLinear when a is not null && (b is null || ReferenceEquals(a, b) && !double.IsFinite(c.FirstObject!.PointRefOnObject.X)) && a.Kind == EntityGeometryType.Line => a.A.DistanceTo(a.B),
                ConstraintType.DimLinear when a is not null && b is not null => At(c.FirstObject!).DistanceTo(At(c.SecondObject!)),
                ConstraintType.DimHorizontal when a is not null && b is not null => Math.Abs(At(c.SecondObject!).X - At(c.FirstObject!).X),
                ConstraintType.DimVertical when a is not null && b is not null => Math.Abs(At(c.SecondObject!).Y - At(c.FirstObject!).Y),
                _ => double.NaN
            };
        }
        /// <summary>Changes a curve for the solver; the points picked on it at its start, end or center move with them, and so do the ends of lines that met it there.</summary>
        void Set(McObjectId id, SketchItem now)
        {
            var old = Points(_items[id]);
            _items[id] = now;
            foreach (var (from, to) in old.Zip(Points(now)).Where(p => p.First.DistanceTo(p.Second) > 1e-12).ToList())
                foreach (var (k, line) in _items.Where(x => x.Key != id && x.Value is { Kind: EntityGeometryType.Line, Segments: null }).ToList())
                    if (line.A.DistanceTo(from) <= 1e-9 * Math.Max(1, Math.Abs(from.X) + Math.Abs(from.Y))) Set(k, line with { A = to });
                    else if (line.B.DistanceTo(from) <= 1e-9 * Math.Max(1, Math.Abs(from.X) + Math.Abs(from.Y))) Set(k, line with { B = to });
            IConstraintObjectInfo? Follow(IConstraintObjectInfo? o)
            {
                if (o is not ObjectRef r || r.ObjectId != id || r.PolylineSegmentIndex >= 0 || !double.IsFinite(r.PointRefOnObject.X)) return o;
                var (u, v) = _plane.ToPlane(r.PointRefOnObject);
                var i = Array.FindIndex(old, p => p.DistanceTo(new(u, v, 0)) <= 1e-9 * Math.Max(1, Math.Abs(u) + Math.Abs(v)));
                return i < 0 ? o : r with { PointRefOnObject = TransformPointSketchToWorld(Points(now)[i]) };
            }
            foreach (var c in Net.Items.Values) (c.FirstObject, c.SecondObject, c.ThirdObject) = (Follow(c.FirstObject), Follow(c.SecondObject), Follow(c.ThirdObject));
        }
        /// <summary>Horizontal and vertical turn a line, parallel and perpendicular the second line, about its start; true when the line moved.</summary>
        bool Turn(ConstraintInfo c)
        {
            if (c.Type is not (ConstraintType.GeomHorizontal or ConstraintType.GeomVertical or ConstraintType.GeomParallel or ConstraintType.GeomPerpendicular)) return false;
            var two = c.Type is ConstraintType.GeomParallel or ConstraintType.GeomPerpendicular;
            var (a, b) = (Item(c.FirstObject), Item(c.SecondObject));
            var id = (two ? c.SecondObject : c.FirstObject)?.ObjectId ?? McObjectId.Null;
            if (a?.Kind != EntityGeometryType.Line || two && b?.Kind != EntityGeometryType.Line || !_items.TryGetValue(id, out var line) || line.Segments is not null) return false;
            var d = (line.B - line.A).GetNormal();
            var target = c.Type switch { ConstraintType.GeomHorizontal => Vector3d.XAxis, ConstraintType.GeomVertical => Vector3d.YAxis, _ => (a.B - a.A).GetNormal() };
            if (c.Type == ConstraintType.GeomPerpendicular) target = new Vector3d(-target.Y, target.X, 0);
            if (d.DotProduct(target) < 0) target = -target;
            if ((d - target).Length <= 1e-12) return false;
            Set(id, line with { B = line.A + target * line.A.DistanceTo(line.B) });
            return true;
        }
        /// <summary>Radius and diameter resize the arc; a line length moves the line's end; an angle turns the second line about its start.</summary>
        void Apply(ConstraintInfo c, double value)
        {
            var id = c.FirstObject?.ObjectId ?? McObjectId.Null;
            if (!double.IsFinite(value) || !_items.TryGetValue(id, out var a) || a.Segments is not null) return;
            var b = c.SecondObject is { } s ? _items.GetValueOrDefault(s.ObjectId) : null;
            if (c.Type is ConstraintType.DimRadial or ConstraintType.DimDiametric && a.Kind == EntityGeometryType.CircArc)
                Set(id, a with { R = c.Type == ConstraintType.DimRadial ? value : value / 2 });
            else if (c.Type == ConstraintType.DimLinear && a.Kind == EntityGeometryType.Line && (b is null || ReferenceEquals(a, b)) && a.A.DistanceTo(a.B) > 0)
                Set(id, a with { B = a.A + (a.B - a.A).GetNormal() * value });
            else if (c.Type == ConstraintType.DimAngular && a.Kind == EntityGeometryType.Line && b?.Kind == EntityGeometryType.Line && !double.IsNaN(Measure(c)))
            {
                var turn = Math.Atan2(a.B.Y - a.A.Y, a.B.X - a.A.X) + Math.Sign(Math.IEEERemainder(Math.Atan2(b.B.Y - b.A.Y, b.B.X - b.A.X) - Math.Atan2(a.B.Y - a.A.Y, a.B.X - a.A.X), 2 * Math.PI) + 1e-300) * value;
                Set(c.SecondObject!.ObjectId, b with { B = b.A + new Vector3d(Math.Cos(turn), Math.Sin(turn), 0) * b.A.DistanceTo(b.B) });
            }
        }
    }
}

namespace Multicad.DatabaseServices.Constraints
{
    public enum Constraint2dNetType { ACAD, DraftingStandard, N2DParametric, eSketch }
    public enum ConstraintType
    {
        GeomFix, GeomCoincident, GeomConcentric, GeomCollinear, GeomParallel, GeomPerpendicular, GeomHorizontal, GeomVertical,
        GeomTangent, GeomSmooth, GeomSymmetric, GeomEqual, DimLinear, DimHorizontal, DimVertical, DimAngular, DimRadial, DimDiametric
    }

    /// <summary>One object a constraint binds: the object (or polyline segment), an optional subentity and picked point.</summary>
    public interface IConstraintObjectInfo
    {
        McObjectId ObjectId { get; }
        int PolylineSegmentIndex { get; }
        Point3d PointRefOnObject { get; }
        McObjectId SubentId { get; }
    }
    internal sealed record ObjectRef(McObjectId ObjectId, int PolylineSegmentIndex, Point3d PointRefOnObject, McObjectId SubentId) : IConstraintObjectInfo;

    public class ConstraintInfo : IDisposable, ICloneable
    {
        public ConstraintType Type { get; set; }
        public bool IsDimensional => Type >= ConstraintType.DimLinear;
        public bool IsGeometrical => !IsDimensional;
        public IConstraintObjectInfo? FirstObject { get; set; }
        public IConstraintObjectInfo? SecondObject { get; set; }
        public IConstraintObjectInfo? ThirdObject { get; set; }
        /// <summary>The dimension's value (radians for angles); NaN for geometric constraints.</summary>
        public double Param { get; set; } = double.NaN;
        public McObjectId VarId { get; internal set; }
        public string? VarName { get; internal set; }
        public string? VarExpression { get; internal set; }
        public McObjectId DimId { get; internal set; }
        internal ConstraintInfo With(double param) { var c = (ConstraintInfo)Clone(); c.Param = param; return c; }
        public object Clone() => MemberwiseClone();
        public void Dispose() { }
    }

    /// <summary>The constraints of one sketch, or of one plane of a document's drawing entities.</summary>
    public sealed class Constraint2dManager : IDisposable
    {
        readonly McDocument _document;
        readonly Mc3D.PlanarSketch? _sketch;
        readonly string? _key;
        internal Constraint2dManager(McDocument document, Mc3D.PlanarSketch? sketch, Constraint2dNetType type, string? key) { _document = document; _sketch = sketch; ConstraintsNetworkType = type; _key = key; }
        ConstraintNet Net => _sketch?.Net ?? _document.Nets[_key!];
        public Constraint2dNetType ConstraintsNetworkType { get; }
        public McObjectId DocumentId => _document.ID;
        public McObjectId PlanarSketchId => _sketch?.ID ?? McObjectId.Null;
        public McObjectId ScopeId => Net.Scope;
        public List<McObjectId>? GetAllConstraints() => Net.Items.Keys.ToList();
        /// <summary>A copy of the constraint with its variable's current name, expression and value.</summary>
        public ConstraintInfo? GetConstraintInfo(McObjectId id)
        {
            if (!Net.Items.TryGetValue(id, out var c)) return null;
            c = (ConstraintInfo)c.Clone();
            if (_document.Variables.GetValueOrDefault(c.VarId) is { } v)
                (c.VarName, c.VarExpression, c.Param) = (v.Name, v.Expression, (v.Value ?? double.NaN) * (v.Angular ? Math.PI / 180 : 1));
            return c;
        }
        public double GetConstraintParamValue(McObjectId id) => GetConstraintInfo(id) is { IsDimensional: true } c ? c.Param : double.NaN;
        public McObjectId GetConstraintParamId(McObjectId id) => Net.Items.GetValueOrDefault(id)?.VarId ?? McObjectId.Null;
        /// <summary>
        /// Adds a constraint on existing curves (of the sketch, or drawing entities for a document network).
        /// A dimension gets a document variable holding its value, measured from the curves when Param is NaN.
        /// </summary>
        public McObjectId AddConstraint(ConstraintInfo info, bool solve)
        {
            static ObjectRef? Ref(IConstraintObjectInfo? o) => o is null ? null : new(o.ObjectId, o.PolylineSegmentIndex, o.PointRefOnObject, o.SubentId);
            var c = new ConstraintInfo { Type = info.Type, FirstObject = Ref(info.FirstObject), SecondObject = Ref(info.SecondObject), ThirdObject = Ref(info.ThirdObject), Param = info.Param };
            bool Exists(IConstraintObjectInfo? o) => o is null || (_sketch?.ContainsObject(o.ObjectId) ?? (o.ObjectId.Doc == _document.ID.Doc && o.ObjectId.Store!.Entity(o.ObjectId.Key) is Teigha.DatabaseServices.Entity));
            if (c.FirstObject is null || !Exists(c.FirstObject) || !Exists(c.SecondObject) || !Exists(c.ThirdObject)) return McObjectId.Null;
            if (c.IsDimensional)
            {
                var value = double.IsFinite(c.Param) ? c.Param : _sketch?.Measure(c) ?? double.NaN;
                if (!double.IsFinite(value)) return McObjectId.Null;
                var angle = c.Type == ConstraintType.DimAngular && _sketch is null; // a sketch keeps its angles in radians
                c.Param = value;
                c.VarId = _document.AddVariable(_sketch?.ID ?? _document.ID, angle ? value * 180 / Math.PI : value, angle, DocumentVariables.VariableType.Dim2DConstraint);
            }
            var id = _document.Store.NewId();
            Net.Items[id] = c;
            if (solve) ApplyAllConstraints();
            return id;
        }
        /// <summary>Removes a constraint and the variable of a dimension.</summary>
        public bool RemoveConstraint(McObjectId id)
        {
            if (!Net.Items.Remove(id, out var c)) return false;
            if (!c.VarId.IsNull) _document.Variables.Remove(c.VarId);
            return true;
        }
        public bool ApplyAllConstraints() => _sketch?.ApplyConstraints(true) ?? true;
        public void Dispose() { }
    }
}
