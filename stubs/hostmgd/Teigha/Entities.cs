// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// Entities keep what is set and give it back; their geometry answers with real math.
using Teigha.Colors;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

/// <summary>
/// Entity classes that store their properties and answer geometry queries (points on curves,
/// lengths, extents, transforms) by direct computation. Layer, linetype and text style fall back to
/// the working database's current values until they are set. Entities without their own TransformBy
/// override throw.
/// </summary>
public readonly struct Scale3d
{
    public Scale3d(double factor) : this(factor, factor, factor) { }
    public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

public abstract class Entity : DBObject
{
    ObjectId _layer;
    /// <summary>Until set, the layer is the working database's current layer.</summary>
    public ObjectId LayerId { get => _layer.IsNull ? WorkingDatabase?.Clayer ?? ObjectId.Null : _layer; set => _layer = value; }
    Database? WorkingDatabase => ObjectId.IsNull ? HostApplicationServices.WorkingDatabase : Database;
    public string Layer
    {
        get => (LayerId.Target as LayerTableRecord)?.Name ?? "0";
        set => LayerId = WorkingDatabase is { } db ? ((LayerTable)db.LayerTableId.Target!)[value] : throw new Runtime.Exception(ErrorStatus.NotInDatabase);
    }
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value); }
    ObjectId _linetype;
    public ObjectId LinetypeId { get => _linetype.IsNull ? WorkingDatabase?.Celtype ?? ObjectId.Null : _linetype; set => _linetype = value; }
    public string Linetype
    {
        get => (LinetypeId.Target as LinetypeTableRecord)?.Name ?? "ByLayer";
        set => LinetypeId = WorkingDatabase is { } db ? ((LinetypeTable)db.LinetypeTableId.Target!)[value] : throw new Runtime.Exception(ErrorStatus.NotInDatabase);
    }
    public double LinetypeScale { get; set; } = 1;
    public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
    public Transparency Transparency { get; set; } = new(TransparencyMethod.ByLayer);
    public bool Visible { get; set; } = true;
    public string Material { get; set; } = "ByLayer";
    public ObjectId BlockId => OwnerId;
    /// <summary>
    /// The body is empty; nanoCAD's call gives the entity the working database's current layer,
    /// color, linetype and other defaults. Here, only the layer and linetype getters fall back to
    /// current values, and only while they are unset.
    /// </summary>
    public void SetDatabaseDefaults() { }
    /// <summary>
    /// This overload takes just the layer from db; nanoCAD's overload also applies db's current
    /// color, linetype, line weight and the rest.
    /// </summary>
    public void SetDatabaseDefaults(Database db) { _layer = db.Clayer; }
    /// <summary>The points whose box is the entity's extents; entities without geometry have none.</summary>
    protected virtual IEnumerable<Point3d> ExtentPoints() => Array.Empty<Point3d>();
    public virtual Extents3d GeometricExtents => Extents3d.Of(ExtentPoints());
    public virtual Extents3d? Bounds { get { try { return GeometricExtents; } catch (Runtime.Exception) { return null; } } }
    public virtual void TransformBy(Matrix3d transform) => throw new Runtime.Exception(ErrorStatus.NotApplicable, $"{GetType().Name} cannot be transformed.");
    public Entity GetTransformedCopy(Matrix3d transform) { var copy = (Entity)Clone(); copy.TransformBy(transform); return copy; }
    public void Explode(DBObjectCollection entitySet) => Exploder.Explode(this, entitySet);
}

public abstract class Curve : Entity
{
    public virtual bool Closed => StartPoint.IsEqualTo(EndPoint);
    public virtual Point3d StartPoint { get => PointAt(StartParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
    public virtual Point3d EndPoint { get => PointAt(EndParam); set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
    public virtual double StartParam => 0;
    public virtual double EndParam => 1;
    public abstract Point3d PointAt(double param);
    public Point3d GetPointAtParameter(double param) => PointAt(param);
    /// <summary>Length by fine sampling between two parameters.</summary>
    public virtual double LengthBetween(double from, double to)
    {
        // This is a sum of 512 chords, not the exact length nanoCAD gives, so on a curved span it
        // comes out a little short. Ellipse is the one curve here without an exact override, so
        // its lengths are affected.
        const int steps = 512; double length = 0; var previous = PointAt(from);
        for (int i = 1; i <= steps; i++) { var p = PointAt(from + (to - from) * i / steps); length += previous.DistanceTo(p); previous = p; }
        return length;
    }
    public double GetDistanceAtParameter(double param) => LengthBetween(StartParam, param);
    public double Length => LengthBetween(StartParam, EndParam);
    public virtual bool IsPlanar => true;
    public virtual Vector3d Normal { get; set; } = Vector3d.ZAxis;
    protected override IEnumerable<Point3d> ExtentPoints() { for (int i = 0; i <= 256; i++) yield return PointAt(StartParam + (EndParam - StartParam) * i / 256); }
    /// <summary>The ends of a curve center + u cos t + v sin t between two parameters, and each point inside where an axis coordinate turns.</summary>
    protected IEnumerable<Point3d> ConicExtentPoints(Point3d center, Vector3d u, Vector3d v)
    {
        yield return PointAt(StartParam); yield return PointAt(EndParam);
        foreach (var (a, b) in new[] { (u.X, v.X), (u.Y, v.Y), (u.Z, v.Z) })
            for (var t = Math.Atan2(b, a) + Math.PI * Math.Ceiling((StartParam - Math.Atan2(b, a)) / Math.PI); t < EndParam; t += Math.PI) yield return center + u * Math.Cos(t) + v * Math.Sin(t);
    }
}

public class Line : Curve
{
    public Line() { }
    public Line(Point3d start, Point3d end) { Start = start; End = end; }
    Point3d Start, End;
    public override Point3d StartPoint { get => Start; set => Start = value; }
    public override Point3d EndPoint { get => End; set => End = value; }
    public override bool Closed => false;
    public Vector3d Delta => End - Start;
    public double Angle => Math.Atan2(Delta.Y, Delta.X) is var a && a < 0 ? a + 2 * Math.PI : a;
    public override Point3d PointAt(double param) => Start + Delta * param;
    public override double LengthBetween(double from, double to) => Delta.Length * Math.Abs(to - from);
    public double Thickness { get; set; }
    public override void TransformBy(Matrix3d m) { Start = Start.TransformBy(m); End = End.TransformBy(m); }
}

public class Circle : Curve
{
    public Circle() { }
    public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    public double Diameter => 2 * Radius;
    public double Area => Math.PI * Radius * Radius;
    public double Circumference => 2 * Math.PI * Radius;
    public override bool Closed => true;
    public override double EndParam => 2 * Math.PI;
    public override Point3d PointAt(double param) => Center + (Normal.GetPerpendicularVector() * Math.Cos(param) + Normal.CrossProduct(Normal.GetPerpendicularVector()) * Math.Sin(param)) * Radius;
    public override double LengthBetween(double from, double to) => Radius * Math.Abs(to - from);
    protected override IEnumerable<Point3d> ExtentPoints() => ConicExtentPoints(Center, Normal.GetPerpendicularVector() * Radius, Normal.CrossProduct(Normal.GetPerpendicularVector()) * Radius);
    public double Thickness { get; set; }
    public override void TransformBy(Matrix3d m)
    {
        var x = PointAt(0).TransformBy(m); Center = Center.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); Radius = x.DistanceTo(Center);
    }
}

public class Arc : Curve
{
    public Arc() { }
    public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
    public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) { Center = center; Normal = normal; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    /// <summary>Counter-clockwise sweep from StartAngle to EndAngle, in (0, 2π].</summary>
    public double TotalAngle => EndAngle - StartAngle is var a && a <= 0 ? a + 2 * Math.PI : a;
    public override double StartParam => StartAngle;
    public override double EndParam => StartAngle + TotalAngle;
    public override bool Closed => false;
    public override Point3d PointAt(double param) => Center + (Normal.GetPerpendicularVector() * Math.Cos(param) + Normal.CrossProduct(Normal.GetPerpendicularVector()) * Math.Sin(param)) * Radius;
    public override double LengthBetween(double from, double to) => Radius * Math.Abs(to - from);
    protected override IEnumerable<Point3d> ExtentPoints() => ConicExtentPoints(Center, Normal.GetPerpendicularVector() * Radius, Normal.CrossProduct(Normal.GetPerpendicularVector()) * Radius);
    public double Thickness { get; set; }
    public override void TransformBy(Matrix3d m)
    {
        Point3d s = StartPoint.TransformBy(m), e = EndPoint.TransformBy(m), mid = PointAt(StartParam + TotalAngle / 2).TransformBy(m);
        bool mirrored = m.Determinant < 0;
        Center = Center.TransformBy(m); Normal = (Normal.TransformBy(m) * (mirrored ? -1 : 1)).GetNormal(); Radius = s.DistanceTo(Center);
        var plane = new Plane(Center, Normal); var cs = plane.GetCoordinateSystem();
        double Angle(Point3d p) { var v = p - Center; var a = Math.Atan2(v.DotProduct(cs.Yaxis), v.DotProduct(cs.Xaxis)); return a < 0 ? a + 2 * Math.PI : a; }
        (StartAngle, EndAngle) = mirrored ? (Angle(e), Angle(s)) : (Angle(s), Angle(e));
    }
}

public class Ellipse : Curve
{
    public Ellipse() { }
    public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
    { Center = center; Normal = unitNormal; MajorAxis = majorAxis; RadiusRatio = radiusRatio; StartAngle = startAngle; EndAngle = endAngle; }
    public Point3d Center { get; set; }
    public Vector3d MajorAxis { get; set; }
    public Vector3d MinorAxis => Normal.CrossProduct(MajorAxis).GetNormal() * MajorRadius * RadiusRatio;
    public double MajorRadius => MajorAxis.Length;
    public double MinorRadius => MajorRadius * RadiusRatio;
    public double RadiusRatio { get; set; } = 1;
    public double StartAngle { get; set; }
    public double EndAngle { get; set; } = 2 * Math.PI;
    /// <summary>
    /// StartAngle and EndAngle are used directly as parameters. nanoCAD treats them as angles from
    /// the major axis and converts them, so the results can differ here whenever RadiusRatio is not
    /// 1.
    /// </summary>
    public override double StartParam => StartAngle;
    public override double EndParam => EndAngle <= StartAngle ? EndAngle + 2 * Math.PI : EndAngle;
    public override bool Closed => Math.Abs(EndParam - StartParam - 2 * Math.PI) < 1e-12;
    public override Point3d PointAt(double param) => Center + MajorAxis * Math.Cos(param) + MinorAxis * Math.Sin(param);
    protected override IEnumerable<Point3d> ExtentPoints() => ConicExtentPoints(Center, MajorAxis, MinorAxis);
    public override void TransformBy(Matrix3d m) { var minor = MinorAxis.TransformBy(m); Center = Center.TransformBy(m); MajorAxis = MajorAxis.TransformBy(m); Normal = MajorAxis.CrossProduct(minor).GetNormal(); }
}

public class DBPoint : Entity
{
    public DBPoint() { }
    public DBPoint(Point3d position) { Position = position; }
    public Point3d Position { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public double Thickness { get; set; }
    protected override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
    public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
}

public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

public class DBText : Entity
{
    public string TextString { get; set; } = "";
    public Point3d Position { get; set; }
    public Point3d AlignmentPoint { get; set; }
    public double Height { get; set; } = 2.5;
    public double Rotation { get; set; }
    public double WidthFactor { get; set; } = 1;
    public double Oblique { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public double Thickness { get; set; }
    public bool IsMirroredInX { get; set; }
    public bool IsMirroredInY { get; set; }
    public TextHorizontalMode HorizontalMode { get; set; }
    public TextVerticalMode VerticalMode { get; set; }
    public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
    ObjectId _style;
    public ObjectId TextStyleId { get => _style.IsNull ? (ObjectId.IsNull ? HostApplicationServices.WorkingDatabase?.Textstyle : Database.Textstyle) ?? ObjectId.Null : _style; set => _style = value; }
    public string TextStyleName => (TextStyleId.Target as TextStyleTableRecord)?.Name ?? "Standard";
    /// <summary>A box of the text's nominal size: each character as wide as the height times the width factor.</summary>
    protected override IEnumerable<Point3d> ExtentPoints()
    {
        var width = Math.Max(1, TextString.Length) * Height * WidthFactor;
        var m = Matrix3d.Rotation(Rotation, Normal, Position);
        foreach (var (x, y) in new[] { (0.0, 0.0), (width, 0.0), (width, Height), (0.0, Height) }) yield return new Point3d(Position.X + x, Position.Y + y, Position.Z).TransformBy(m);
    }
    public override void TransformBy(Matrix3d m)
    {
        var direction = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m); var up = new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(m);
        Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
        Height *= up.Length; Rotation = Math.Atan2(direction.Y, direction.X);
    }
    /// <summary>
    /// The body is empty; Position stays as set. nanoCAD's call moves Position to match
    /// AlignmentPoint for any alignment other than left and baseline.
    /// </summary>
    public void AdjustAlignment(Database db) { }
}

public class AttributeDefinition : DBText
{
    public string Tag { get; set; } = "";
    public string Prompt { get; set; } = "";
    public bool Invisible { get; set; }
    public bool Constant { get; set; }
    public bool Verifiable { get; set; }
    public bool Preset { get; set; }
    public bool IsMTextAttributeDefinition { get; set; }
    public MText? MTextAttributeDefinition { get; set; }
}

public class AttributeReference : DBText
{
    public string Tag { get; set; } = "";
    public bool Invisible { get; set; }
    public bool IsConstant { get; set; }
    public bool IsMTextAttribute { get; set; }
    public MText? MTextAttribute { get; set; }
    public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d transform)
    {
        // Only tag, text, visibility, constancy, height, style, position and rotation are copied.
        // Alignment, width factor, oblique, layer and color keep the reference's own values;
        // nanoCAD's call takes these from the definition as well.
        Tag = definition.Tag; TextString = definition.TextString; Invisible = definition.Invisible; IsConstant = definition.Constant;
        Height = definition.Height; TextStyleId = definition.TextStyleId; Position = definition.Position; Rotation = definition.Rotation;
        TransformBy(transform);
    }
}

public sealed class AttributeCollection : List<ObjectId>
{
    public ObjectId AppendAttribute(AttributeReference attribute, BlockReference owner)
    {
        var id = owner.Database.Add(attribute, owner.ObjectId);
        Add(id);
        return id;
    }
}

public class BlockReference : Entity
{
    public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
    public Point3d Position { get; set; }
    public ObjectId BlockTableRecord { get; set; }
    public Scale3d ScaleFactors { get; set; } = new(1);
    public double Rotation { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public bool IsDynamicBlock { get; set; }
    public string Name => (BlockTableRecord.Target as BlockTableRecord)?.Name ?? "";
    public AttributeCollection AttributeCollection { get; private set; } = new();
    /// <summary>A copy holds no attributes: they are objects of the original's.</summary>
    public override object Clone() { var copy = (BlockReference)base.Clone(); copy.AttributeCollection = new(); return copy; }
    /// <summary>Maps block definition coordinates into the owner's: base point, scale, rotation, then insertion point.</summary>
    public Matrix3d BlockTransform
    {
        get
        {
            var origin = (BlockTableRecord.Target as BlockTableRecord)?.Origin ?? Point3d.Origin;
            var scale = new Matrix3d(new[] { ScaleFactors.X, 0, 0, 0, 0, ScaleFactors.Y, 0, 0, 0, 0, ScaleFactors.Z, 0, 0, 0, 0, 1 });
            return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.PlaneToWorld(Normal) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * scale * Matrix3d.Displacement(-origin.GetAsVector());
        }
    }
    protected override IEnumerable<Point3d> ExtentPoints()
    {
        if (BlockTableRecord.Target is not BlockTableRecord definition) yield break;
        var transform = BlockTransform;
        foreach (ObjectId id in definition)
            if (id.Target is Entity { IsErased: false } member && member.Bounds is { } box)
                foreach (var p in new[] { box.MinPoint, box.MaxPoint, new Point3d(box.MinPoint.X, box.MaxPoint.Y, box.MinPoint.Z), new Point3d(box.MaxPoint.X, box.MinPoint.Y, box.MaxPoint.Z) })
                    yield return p.TransformBy(transform);
    }
    public override void TransformBy(Matrix3d m)
    {
        var x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(Matrix3d.PlaneToWorld(Normal)).TransformBy(m);
        var factor = x.Length;
        Position = Position.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal();
        var local = x.TransformBy(Matrix3d.WorldToPlane(Normal));
        Rotation = Math.Atan2(local.Y, local.X); ScaleFactors = new(ScaleFactors.X * factor, ScaleFactors.Y * factor, ScaleFactors.Z * factor);
        foreach (var id in AttributeCollection) if (id.Target is AttributeReference attribute) { Database.TransactionManager.TopTransaction?.Track(attribute); attribute.TransformBy(m); }
    }
}

/// <summary>
/// There is no TransformBy override, so moving or scaling a viewport throws NotApplicable here;
/// nanoCAD's viewport can be transformed.
/// </summary>
public class Viewport : Entity
{
    public int Number { get; set; } = 1;
    public Point3d CenterPoint { get; set; }
    public double Width { get; set; } = 100;
    public double Height { get; set; } = 100;
    public Point2d ViewCenter { get; set; }
    public Point3d ViewTarget { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public double ViewHeight { get; set; } = 100;
    public double TwistAngle { get; set; }
    public double CustomScale { get => Height / ViewHeight; set => ViewHeight = Height / value; }
    public bool On { get; set; } = true;
    public bool Locked { get; set; }
    public bool NonRectClipOn { get; set; }
    public ObjectId NonRectClipEntityId { get; set; }
    protected override IEnumerable<Point3d> ExtentPoints()
    {
        yield return new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, 0);
        yield return new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, 0);
    }
}
