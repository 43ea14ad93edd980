// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// Polylines, splines, multiline text and hatches.
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

public enum SegmentType { Line, Arc, Coincident, Point, Empty }

/// <summary>A lightweight polyline: 2D vertices with bulges and widths in the plane of its normal at its elevation.</summary>
public class Polyline : Curve
{
    public Polyline() { }
    public Polyline(int vertices) { }
    List<(Point2d point, double bulge, double startWidth, double endWidth)> _vertices = new();
    bool _closed;
    public int NumberOfVertices => _vertices.Count;
    public double Elevation { get; set; }
    /// <summary>
    /// Setting ConstantWidth here only stores the number and leaves every vertex's start and end
    /// widths as they were, whereas the library's polyline gives each segment that width.
    /// </summary>
    public double ConstantWidth { get; set; }
    public double Thickness { get; set; }
    public bool Plinegen { get; set; }
    public new bool Closed { get => _closed; set => _closed = value; }
    public bool HasBulges => _vertices.Any(v => v.bulge != 0);
    public bool IsOnlyLines => !HasBulges;
    public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) => _vertices.Insert(index, (point, bulge, startWidth, endWidth));
    public void RemoveVertexAt(int index) => _vertices.RemoveAt(index);
    public Point2d GetPoint2dAt(int index) => _vertices[index].point;
    public Point3d GetPoint3dAt(int index) => ToWorld(_vertices[index].point);
    public void SetPointAt(int index, Point2d point) => _vertices[index] = _vertices[index] with { point = point };
    public double GetBulgeAt(int index) => _vertices[index].bulge;
    public void SetBulgeAt(int index, double bulge) => _vertices[index] = _vertices[index] with { bulge = bulge };
    public double GetStartWidthAt(int index) => _vertices[index].startWidth;
    public double GetEndWidthAt(int index) => _vertices[index].endWidth;
    /// <summary>
    /// Coincident and Point never come from here: a segment whose two ends meet is still Line or
    /// Arc, and a one-vertex polyline gives Empty, where the library reports Coincident and Point.
    /// </summary>
    public SegmentType GetSegmentType(int index) => index >= Segments ? SegmentType.Empty : _vertices[index].bulge != 0 ? SegmentType.Arc : SegmentType.Line;
    int Segments => _closed ? _vertices.Count : Math.Max(0, _vertices.Count - 1);
    Point3d ToWorld(Point2d p) => new Point3d(p.X, p.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));
    public override double EndParam => Segments;
    public override bool IsPlanar => true;
    /// <summary>Parameter i + t lies on segment i: a straight line, or the arc its bulge gives.</summary>
    public override Point3d PointAt(double param)
    {
        if (_vertices.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Empty polyline.");
        int i = Math.Clamp((int)Math.Floor(param), 0, Math.Max(0, Segments - 1)); double t = param - i;
        if (Segments == 0) return ToWorld(_vertices[0].point);
        var a = _vertices[i].point; var b = _vertices[(i + 1) % _vertices.Count].point;
        if (ArcAt(i) is not (var center, var radius, var start, var sweep)) return ToWorld(new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
        return ToWorld(new Point2d(center.X + radius * Math.Cos(start + sweep * t), center.Y + radius * Math.Sin(start + sweep * t)));
    }
    /// <summary>Segment i's arc in the plane (center, radius, start angle, signed sweep); null for a straight one.</summary>
    (Point2d center, double radius, double start, double sweep)? ArcAt(int i)
    {
        var (a, bulge, _, _) = _vertices[i]; var b = _vertices[(i + 1) % _vertices.Count].point;
        if (bulge == 0) return null;
        double sweep = 4 * Math.Atan(bulge), chord = a.GetDistanceTo(b), radius = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
        var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2); var dir = new Vector2d((b.X - a.X) / chord, (b.Y - a.Y) / chord);
        double offset = radius * Math.Cos(sweep / 2) * Math.Sign(bulge);
        var center = new Point2d(mid.X - dir.Y * offset, mid.Y + dir.X * offset);
        return (center, radius, Math.Atan2(a.Y - center.Y, a.X - center.X), sweep);
    }
    /// <summary>Exact per segment: its chord or arc length times the part of its parameter covered.</summary>
    public override double LengthBetween(double from, double to)
    {
        double lo = Math.Min(from, to), hi = Math.Max(from, to), length = 0;
        for (int i = Math.Max(0, (int)Math.Floor(lo)); i < Math.Min(hi, Segments); i++)
            length += (ArcAt(i) is (_, var r, _, var s) ? r * Math.Abs(s) : _vertices[i].point.GetDistanceTo(_vertices[(i + 1) % _vertices.Count].point)) * (Math.Min(hi, i + 1) - Math.Max(lo, i));
        return length;
    }
    /// <summary>The vertices, and on each arc the points where a world coordinate is extreme.</summary>
    protected override IEnumerable<Point3d> ExtentPoints()
    {
        for (int i = 0; i < _vertices.Count; i++) yield return GetPoint3dAt(i);
        var m = Matrix3d.PlaneToWorld(Normal); Vector3d u = Vector3d.XAxis.TransformBy(m), v = Vector3d.YAxis.TransformBy(m);
        for (int i = 0; i < Segments; i++)
            if (ArcAt(i) is (_, _, var start, var sweep))
                foreach (var angle in new[] { Math.Atan2(v.X, u.X), Math.Atan2(v.Y, u.Y), Math.Atan2(v.Z, u.Z) })
                    for (int k = 0; k < 2; k++)
                        if ((((angle + k * Math.PI - start) * Math.Sign(sweep)) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI) is var t && t <= Math.Abs(sweep)) yield return PointAt(i + t / Math.Abs(sweep));
    }
    public double Area
    {
        get
        {
            // Shoelace over the vertices plus each bulge's circular segment.
            double area = 0; int n = _vertices.Count;
            for (int i = 0; i < n; i++)
            {
                var a = _vertices[i].point; var b = _vertices[(i + 1) % n].point; area += a.X * b.Y - b.X * a.Y;
                if (_vertices[i].bulge != 0 && (i < n - 1 || _closed))
                { double sweep = 4 * Math.Atan(_vertices[i].bulge), chord = a.GetDistanceTo(b), r = chord / (2 * Math.Sin(Math.Abs(sweep) / 2)); area += Math.Sign(sweep) * r * r * (Math.Abs(sweep) - Math.Sin(Math.Abs(sweep))); }
            }
            return Math.Abs(area / 2);
        }
    }
    public override void TransformBy(Matrix3d m)
    {
        var world = _vertices.Select(v => ToWorld(v.point).TransformBy(m)).ToList();
        bool mirrored = m.Determinant < 0; double scale = new Vector3d(1, 0, 0).TransformBy(m).Length;
        Normal = (Normal.TransformBy(m) * (mirrored ? -1 : 1)).GetNormal();
        var toPlane = Matrix3d.WorldToPlane(Normal);
        Elevation = world.Count > 0 ? world[0].TransformBy(toPlane).Z : Elevation;
        for (int i = 0; i < _vertices.Count; i++) { var p = world[i].TransformBy(toPlane); _vertices[i] = (new Point2d(p.X, p.Y), mirrored ? -_vertices[i].bulge : _vertices[i].bulge, _vertices[i].startWidth * scale, _vertices[i].endWidth * scale); }
    }
}

/// <summary>A NURBS curve, or one fitted through points (Catmull-Rom through the fit points stands in for the fit).</summary>
public class Spline : Curve
{
    public Spline() { }
    public Spline(int degree, bool rational, bool closed, bool periodic, Point3dCollection controlPoints, DoubleCollection knots, DoubleCollection weights, double controlPointTolerance, double knotTolerance)
    { Degree = degree; Rational = rational; IsPeriodic = periodic; _control = controlPoints.ToList(); _knots = knots.ToList(); _weights = weights.ToList(); _closedFlag = closed; }
    public Spline(Point3dCollection fitPoints, int order, double fitTolerance) : this(fitPoints, new Vector3d(), new Vector3d(), order, fitTolerance) { }
    /// <summary>
    /// The start and end tangents are kept as properties but the curve never uses them: FitPoint
    /// runs a Catmull-Rom curve through the fit points alone, whereas the library's fit honours
    /// given end tangents.
    /// </summary>
    public Spline(Point3dCollection fitPoints, Vector3d startTangent, Vector3d endTangent, int order, double fitTolerance)
    { _fit = fitPoints.ToList(); Degree = Math.Max(1, order - 1); FitTolerance = fitTolerance; StartFitTangent = startTangent; EndFitTangent = endTangent; }
    /// <summary>
    /// The knot parameterization argument is dropped here, so chord, square-root-chord and uniform
    /// fits give the same curve, unlike the library, where it sets how the fit places its knots.
    /// </summary>
    public Spline(Point3dCollection fitPoints, bool periodic, KnotParameterizationEnum knotParam, int degree, double fitTolerance)
    { _fit = fitPoints.ToList(); IsPeriodic = periodic; Degree = degree; FitTolerance = fitTolerance; _closedFlag = periodic; }
    List<Point3d> _control = new(), _fit = new();
    List<double> _knots = new(), _weights = new();
    bool _closedFlag;
    public int Degree { get; private set; } = 3;
    public bool Rational { get; private set; }
    public bool IsPeriodic { get; private set; }
    public bool HasFitData => _fit.Count > 0;
    public double FitTolerance { get; set; }
    public Vector3d StartFitTangent { get; set; }
    public Vector3d EndFitTangent { get; set; }
    /// <summary>
    /// A spline built from fit points has no control points or knots here, so NumControlPoints is 0
    /// and Knots is empty, whereas the library computes a NURBS curve for a fit and reports its
    /// control points.
    /// </summary>
    public int NumControlPoints => _control.Count;
    public int NumFitPoints => _fit.Count;
    public Point3d GetControlPointAt(int i) => _control[i];
    public Point3d GetFitPointAt(int i) => _fit[i];
    public double WeightAt(int i) => _weights.Count > i ? _weights[i] : 1;
    public DoubleCollection Knots => new(_knots.ToArray());
    public override bool Closed => _closedFlag || base.Closed;
    /// <summary>
    /// For a fitted spline the parameter here runs one unit per fit segment, from 0 to the count of
    /// segments (3 for four open fit points), whereas the library takes the range from the knots of
    /// the fitted curve.
    /// </summary>
    public override double EndParam => HasFitData ? (_closedFlag ? _fit.Count : _fit.Count - 1) : _knots.Count > 0 ? _knots[^(Degree + 1)] : 1;
    public override double StartParam => HasFitData ? 0 : _knots.Count > 0 ? _knots[Degree] : 0;
    public override bool IsPlanar => new Plane(PointAt(StartParam), Vector3d.ZAxis) is var _ && PlanarTest();
    bool PlanarTest() { var pts = HasFitData ? _fit : _control; if (pts.Count < 4) return true; var n = (pts[1] - pts[0]).CrossProduct(pts[2] - pts[0]); if (n.IsZeroLength()) return true; return pts.All(p => Math.Abs(n.GetNormal().DotProduct(p - pts[0])) < 1e-9); }
    public override Point3d PointAt(double param) => HasFitData ? FitPoint(param) : Nurbs(param);
    Point3d FitPoint(double u)
    {
        int n = _fit.Count; if (n == 1) return _fit[0];
        int segments = _closedFlag ? n : n - 1; int i = Math.Clamp((int)Math.Floor(u), 0, segments - 1); double t = u - i;
        Point3d P(int k) => _closedFlag ? _fit[((k % n) + n) % n] : _fit[Math.Clamp(k, 0, n - 1)];
        Vector3d p0 = P(i - 1).GetAsVector(), p1 = P(i).GetAsVector(), p2 = P(i + 1).GetAsVector(), p3 = P(i + 2).GetAsVector();
        var r = 0.5 * ((2 * p1) + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t + (3 * p1 - p0 - 3 * p2 + p3) * t * t * t);
        return new Point3d(r.X, r.Y, r.Z);
    }
    Point3d Nurbs(double u)
    {
        // De Boor's algorithm on homogeneous points.
        int p = Degree, n = _control.Count; var k = _knots;
        int span = p; while (span < n - 1 && u >= k[span + 1]) span++;
        var d = new (Vector3d v, double w)[p + 1];
        for (int j = 0; j <= p; j++) { var w = WeightAt(span - p + j); d[j] = (_control[span - p + j].GetAsVector() * w, w); }
        for (int r = 1; r <= p; r++)
            for (int j = p; j >= r; j--)
            {
                int i = span - p + j; double denom = k[i + p - r + 1] - k[i]; double a = denom == 0 ? 0 : (u - k[i]) / denom;
                d[j] = (d[j - 1].v * (1 - a) + d[j].v * a, d[j - 1].w * (1 - a) + d[j].w * a);
            }
        var h = d[p].v / d[p].w; return new Point3d(h.X, h.Y, h.Z);
    }
    public override void TransformBy(Matrix3d m) { _control = _control.Select(c => c.TransformBy(m)).ToList(); _fit = _fit.Select(c => c.TransformBy(m)).ToList(); StartFitTangent = StartFitTangent.TransformBy(m); EndFitTangent = EndFitTangent.TransformBy(m); }
}

public enum KnotParameterizationEnum { Chord, SqrtChord, Uniform, Custom }

public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
public enum FlowDirection { LeftToRight = 1, RightToLeft, TopToBottom, BottomToTop, ByStyle }

public class MText : Entity
{
    public string Contents { get; set; } = "";
    /// <summary>The text without its format codes.</summary>
    public string Text
    {
        get
        {
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < Contents.Length; i++)
            {
                char c = Contents[i];
                if (c is '{' or '}') continue;
                if (c != '\\' || i + 1 == Contents.Length) { text.Append(c); continue; }
                char code = Contents[++i];
                if (code == 'P') text.Append('\n');
                else if (code is '\\' or '{' or '}') text.Append(code);
                else if ("LlOoKk".Contains(code)) { }
                else while (i < Contents.Length && Contents[i] != ';') i++;
            }
            return text.ToString();
        }
    }
    public Point3d Location { get; set; }
    public double TextHeight { get; set; } = 2.5;
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
    public double LineSpacingFactor { get; set; } = 1;
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public Vector3d Direction => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(Matrix3d.PlaneToWorld(Normal));
    public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
    public FlowDirection FlowDirection { get; set; } = FlowDirection.LeftToRight;
    public ColumnType ColumnType { get; set; } = ColumnType.NoColumns;
    public int ColumnCount { get; set; } = 1;
    public double ColumnWidth { get; set; }
    public double ColumnGutterWidth { get; set; }
    public bool ColumnAutoHeight { get; set; } = true;
    public bool ColumnFlowReversed { get; set; }
    double[] _columnHeights = [];
    public double GetColumnHeight(int index) => index < _columnHeights.Length ? _columnHeights[index] : ActualHeight;
    public void SetColumnHeight(int index, double height) { if (index >= _columnHeights.Length) Array.Resize(ref _columnHeights, index + 1); _columnHeights[index] = height; }
    ObjectId _style;
    public ObjectId TextStyleId { get => _style.IsNull ? (ObjectId.IsNull ? HostApplicationServices.WorkingDatabase?.Textstyle : Database.Textstyle) ?? ObjectId.Null : _style; set => _style = value; }
    public string TextStyleName => (TextStyleId.Target as TextStyleTableRecord)?.Name ?? "Standard";
    string[] Lines => Text.Split('\n');
    /// <summary>
    /// ActualWidth and ActualHeight are estimated here from character and line counts (each
    /// character one text height wide; four lines at height 2.5 and spacing 1 give 4·2.5·5/3 −
    /// 2.5·2/3 = 15), whereas the library measures the text laid out in its font.
    /// </summary>
    public double ActualWidth => Width > 0 ? Width : Lines.Max(l => Math.Max(1, l.Length)) * TextHeight;
    public double ActualHeight => Lines.Length * TextHeight * LineSpacingFactor * 5 / 3 - TextHeight * 2 / 3;
    protected override IEnumerable<Point3d> ExtentPoints()
    {
        int a = (int)Attachment - 1; double w = ActualWidth, h = ActualHeight;
        double left = -(a % 3) * w / 2, top = (a / 3) * h / 2;
        var m = Matrix3d.Displacement(Location.GetAsVector()) * Matrix3d.PlaneToWorld(Normal) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);
        foreach (var (x, y) in new[] { (left, top), (left + w, top), (left + w, top - h), (left, top - h) }) yield return new Point3d(x, y, 0).TransformBy(m);
    }
    public override void TransformBy(Matrix3d m)
    {
        var direction = Direction.TransformBy(m); var factor = direction.Length;
        Location = Location.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); TextHeight *= factor; Width *= factor;
        var local = direction.TransformBy(Matrix3d.WorldToPlane(Normal)); Rotation = Math.Atan2(local.Y, local.X);
    }
}

public enum HatchStyle { Normal, Outer, IgnoreIslands }
[Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }
public enum HatchPatternType { UserDefined, PreDefined, CustomDefined }

/// <summary>One boundary loop of a hatch: copies of its curves, and the ids they came from.</summary>
public sealed class HatchLoop : ICopyable
{
    internal HatchLoop(HatchLoopTypes type, Curve[] curves, ObjectId[] sources) { LoopType = type; Curves = curves; Sources = sources; }
    public HatchLoopTypes LoopType { get; }
    public Curve[] Curves { get; }
    internal ObjectId[] Sources { get; }
    public bool IsPolyline => Curves.Length == 1 && Curves[0] is Polyline;
    public object Copy() => new HatchLoop(LoopType, Curves.Select(c => (Curve)c.Clone()).ToArray(), Sources);
}

public class Hatch : Entity
{
    List<HatchLoop> _loops = new();
    public bool Associative { get; set; }
    public double Elevation { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public Point2d Origin { get; set; }
    public HatchStyle HatchStyle { get; set; } = HatchStyle.Normal;
    public double PatternAngle { get; set; }
    public double PatternScale { get; set; } = 1;
    public double PatternSpace { get; set; } = 1;
    public bool PatternDouble { get; set; }
    public string PatternName { get; private set; } = "SOLID";
    public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
    public bool IsSolidFill => string.Equals(PatternName, "SOLID", StringComparison.OrdinalIgnoreCase);
    public int NumberOfLoops => _loops.Count;
    public bool Evaluated { get; private set; }
    public void SetHatchPattern(HatchPatternType type, string name) { PatternType = type; PatternName = name; }
    /// <summary>Copies the curves of the given ids as a loop; an associative hatch remembers the ids.</summary>
    public void AppendLoop(HatchLoopTypes type, ObjectIdCollection ids)
    {
        var curves = ids.Select(id => id.Target as Curve ?? throw new Runtime.Exception(ErrorStatus.WrongObjectType, "A hatch loop takes curves.")).Select(c => (Curve)c.Clone()).ToArray();
        _loops.Add(new HatchLoop(type, curves, ids.ToArray()));
        if (Associative && !ObjectId.IsNull) foreach (var id in ids) if (id.Target is { } source) { Database.TransactionManager.TopTransaction?.Track(source); source.AddPersistentReactor(ObjectId); }
    }
    public void AppendLoop(HatchLoop loop) => _loops.Add((HatchLoop)loop.Copy());
    /// <summary>A loop of vertices in the hatch's plane, each with the bulge of the segment that follows it.</summary>
    public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges)
    {
        var loop = new Polyline { Normal = Normal, Elevation = Elevation, Closed = true };
        for (int i = 0; i < vertices.Count; i++) loop.AddVertexAt(i, vertices[i], i < bulges.Count ? bulges[i] : 0, 0, 0);
        _loops.Add(new HatchLoop(type | HatchLoopTypes.Polyline, [loop], []));
    }
    public HatchLoop GetLoopAt(int index) => _loops[index];
    public void RemoveLoopAt(int index) => _loops.RemoveAt(index);
    /// <summary>
    /// EvaluateHatch here only checks that there is a loop and sets Evaluated; no pattern lines or
    /// fill are computed, as the library does.
    /// </summary>
    public void EvaluateHatch(bool underEstimateNumLines) => Evaluated = _loops.Count > 0 ? true : throw new Runtime.Exception(ErrorStatus.InvalidInput, "A hatch needs a boundary.");
    public ObjectIdCollection GetAssociatedObjectIds() => Associative ? new(_loops.SelectMany(l => l.Sources).Where(id => id.IsValid && !id.IsErased).Distinct().ToArray()) : new();
    /// <summary>
    /// Only the Associative flag is cleared here: the reactors AppendLoop added to the source
    /// curves stay on them, whereas the library also detaches the hatch from its sources.
    /// </summary>
    public void RemoveAssociatedObjectIds() { Associative = false; }
    /// <summary>Outer loops add, the loops inside them subtract; a loop of closed curves counts each, others enclose what their curves joined end to end enclose.</summary>
    public double Area => _loops.Sum(l => (l.LoopType.HasFlag(HatchLoopTypes.External) || l.LoopType.HasFlag(HatchLoopTypes.Outermost) || _loops.Count == 1 ? 1 : -1)
        * (l.Curves.All(c => c is Circle || c is Polyline { Closed: true } || c is Ellipse { Closed: true }) ? l.Curves.Sum(c => c switch { Circle circle => circle.Area, Polyline p => p.Area, Ellipse e => Math.PI * e.MajorRadius * e.MinorRadius, _ => 0 }) : Enclosed(l.Curves)));
    /// <summary>The area inside curves chained end to end: the polygon through their ends (points along curves other than lines and arcs), each arc adding its circular segment.</summary>
    static double Enclosed(Curve[] curves)
    {
        var left = curves.ToList(); var start = left[0].StartPoint; var at = start; double twice = 0;
        void Edge(Point3d p) { twice += at.X * p.Y - p.X * at.Y; at = p; }
        while (left.Count > 0)
        {
            var c = left.MinBy(c => Math.Min(c.StartPoint.DistanceTo(at), c.EndPoint.DistanceTo(at)))!; left.Remove(c);
            var forward = c.StartPoint.DistanceTo(at) <= c.EndPoint.DistanceTo(at);
            var points = c is Line or Arc ? [c.StartPoint, c.EndPoint] : Enumerable.Range(0, 257).Select(i => c.PointAt(c.StartParam + (c.EndParam - c.StartParam) * i / 256)).ToArray();
            foreach (var p in forward ? points : points.Reverse()) Edge(p);
            if (c is Arc a) twice += (forward ? 1 : -1) * Math.Sign(a.Normal.Z) * a.Radius * a.Radius * (a.TotalAngle - Math.Sin(a.TotalAngle));
        }
        Edge(start);
        return Math.Abs(twice) / 2;
    }
    protected override IEnumerable<Point3d> ExtentPoints() => _loops.SelectMany(l => l.Curves).SelectMany(c => new[] { c.GeometricExtents.MinPoint, c.GeometricExtents.MaxPoint });
    public override void TransformBy(Matrix3d m) { foreach (var c in _loops.SelectMany(l => l.Curves)) c.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
}
