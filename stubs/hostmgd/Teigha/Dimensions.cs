// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// Dimensions keep their defining points and measure them; feature control frames keep their text.
using Teigha.Geometry;

namespace Teigha.DatabaseServices;

/// <summary>
/// Dimension types that store their defining points, work out Measurement from them with vector
/// math, and move all of their points together in TransformBy; a feature control frame keeps its
/// text and placement.
/// </summary>
public abstract class Dimension : Entity
{
    public ObjectId DimensionStyle { get; set; }
    /// <summary>The text override: empty shows the measurement.</summary>
    public string DimensionText { get; set; } = "";
    public Point3d TextPosition { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public abstract double Measurement { get; }
    protected abstract Point3d[] Points { get; set; }
    /// <summary>Where the generated text sits: the middle of the dimension's defining points.</summary>
    public void RecomputeDimensionBlock(bool forceUpdate)
    {
        // Only TextPosition changes here, and forceUpdate and DimensionText are not read;
        // nanoCAD's call rebuilds the dimension's block of lines, arrows and text.
        var points = Points;
        TextPosition = new Point3d(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
    }
    protected override IEnumerable<Point3d> ExtentPoints() => Points;
    public override void TransformBy(Matrix3d m) { Points = Points.Select(p => p.TransformBy(m)).ToArray(); TextPosition = TextPosition.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
}

public class AlignedDimension : Dimension
{
    public AlignedDimension(Point3d xLine1, Point3d xLine2, Point3d dimLine, string text, ObjectId style)
    { XLine1Point = xLine1; XLine2Point = xLine2; DimLinePoint = dimLine; DimensionText = text; DimensionStyle = style; }
    public Point3d XLine1Point { get; set; }
    public Point3d XLine2Point { get; set; }
    public Point3d DimLinePoint { get; set; }
    public override double Measurement => XLine1Point.DistanceTo(XLine2Point);
    protected override Point3d[] Points { get => new[] { XLine1Point, XLine2Point, DimLinePoint }; set => (XLine1Point, XLine2Point, DimLinePoint) = (value[0], value[1], value[2]); }
}

public class RotatedDimension : Dimension
{
    public RotatedDimension(double rotation, Point3d xLine1, Point3d xLine2, Point3d dimLine, string text, ObjectId style)
    { Rotation = rotation; XLine1Point = xLine1; XLine2Point = xLine2; DimLinePoint = dimLine; DimensionText = text; DimensionStyle = style; }
    public double Rotation { get; set; }
    public Point3d XLine1Point { get; set; }
    public Point3d XLine2Point { get; set; }
    public Point3d DimLinePoint { get; set; }
    /// <summary>The distance between the extension lines along the dimension's direction.</summary>
    public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0)));
    protected override Point3d[] Points { get => new[] { XLine1Point, XLine2Point, DimLinePoint }; set => (XLine1Point, XLine2Point, DimLinePoint) = (value[0], value[1], value[2]); }
    public override void TransformBy(Matrix3d m)
    {
        var direction = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(m);
        base.TransformBy(m); Rotation = Math.Atan2(direction.Y, direction.X);
    }
}

public class RadialDimension : Dimension
{
    public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string text, ObjectId style)
    { Center = center; ChordPoint = chordPoint; LeaderLength = leaderLength; DimensionText = text; DimensionStyle = style; }
    public Point3d Center { get; set; }
    public Point3d ChordPoint { get; set; }
    public double LeaderLength { get; set; }
    public override double Measurement => Center.DistanceTo(ChordPoint);
    protected override Point3d[] Points { get => new[] { Center, ChordPoint }; set => (Center, ChordPoint) = (value[0], value[1]); }
}

public class DiametricDimension : Dimension
{
    public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string text, ObjectId style)
    { ChordPoint = chordPoint; FarChordPoint = farChordPoint; LeaderLength = leaderLength; DimensionText = text; DimensionStyle = style; }
    public Point3d ChordPoint { get; set; }
    public Point3d FarChordPoint { get; set; }
    public double LeaderLength { get; set; }
    public override double Measurement => ChordPoint.DistanceTo(FarChordPoint);
    protected override Point3d[] Points { get => new[] { ChordPoint, FarChordPoint }; set => (ChordPoint, FarChordPoint) = (value[0], value[1]); }
}

/// <summary>The angle at Center from the first extension line point to the second, on the side of ArcPoint.</summary>
public class Point3AngularDimension : Dimension
{
    public Point3AngularDimension(Point3d center, Point3d xLine1, Point3d xLine2, Point3d arcPoint, string text, ObjectId style)
    { CenterPoint = center; XLine1Point = xLine1; XLine2Point = xLine2; ArcPoint = arcPoint; DimensionText = text; DimensionStyle = style; }
    public Point3d CenterPoint { get; set; }
    public Point3d XLine1Point { get; set; }
    public Point3d XLine2Point { get; set; }
    public Point3d ArcPoint { get; set; }
    internal static double Sweep(Point3d center, Point3d a, Point3d b, Point3d arc, Vector3d normal)
    {
        var x = (a - center).GetNormal(); var y = normal.CrossProduct(x);
        double Angle(Point3d p) { var v = p - center; var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
        double to = Angle(b), through = Angle(arc);
        return through <= to ? to : 2 * Math.PI - to;
    }
    public override double Measurement => Sweep(CenterPoint, XLine1Point, XLine2Point, ArcPoint, Normal);
    protected override Point3d[] Points { get => new[] { CenterPoint, XLine1Point, XLine2Point, ArcPoint }; set => (CenterPoint, XLine1Point, XLine2Point, ArcPoint) = (value[0], value[1], value[2], value[3]); }
}

/// <summary>The X (UsingXAxis) or Y distance of DefiningPoint from Origin.</summary>
public class OrdinateDimension : Dimension
{
    public OrdinateDimension(bool useXAxis, Point3d definingPoint, Point3d leaderEndPoint, string text, ObjectId style)
    { UsingXAxis = useXAxis; DefiningPoint = definingPoint; LeaderEndPoint = leaderEndPoint; DimensionText = text; DimensionStyle = style; }
    public bool UsingXAxis { get; set; }
    public Point3d Origin { get; set; }
    public Point3d DefiningPoint { get; set; }
    public Point3d LeaderEndPoint { get; set; }
    public override double Measurement { get { var d = DefiningPoint - Origin; var x = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal)); return Math.Abs(UsingXAxis ? d.DotProduct(x) : d.DotProduct(Normal.CrossProduct(x))); } }
    protected override Point3d[] Points { get => new[] { Origin, DefiningPoint, LeaderEndPoint }; set => (Origin, DefiningPoint, LeaderEndPoint) = (value[0], value[1], value[2]); }
}

/// <summary>The length of the arc about Center from XLine1Point to XLine2Point on the side of ArcPoint.</summary>
public class ArcDimension : Dimension
{
    public ArcDimension(Point3d center, Point3d xLine1, Point3d xLine2, Point3d arcPoint, string text, ObjectId style)
    { Center = center; XLine1Point = xLine1; XLine2Point = xLine2; ArcPoint = arcPoint; DimensionText = text; DimensionStyle = style; }
    public Point3d Center { get; set; }
    public Point3d XLine1Point { get; set; }
    public Point3d XLine2Point { get; set; }
    public Point3d ArcPoint { get; set; }
    public override double Measurement => Center.DistanceTo(XLine1Point) * Point3AngularDimension.Sweep(Center, XLine1Point, XLine2Point, ArcPoint, Normal);
    protected override Point3d[] Points { get => new[] { Center, XLine1Point, XLine2Point, ArcPoint }; set => (Center, XLine1Point, XLine2Point, ArcPoint) = (value[0], value[1], value[2], value[3]); }
}

/// <summary>A jogged radius: the radius from Center to ChordPoint, drawn from OverrideCenter with a jog at JogPoint.</summary>
public class RadialDimensionLarge : Dimension
{
    public RadialDimensionLarge(Point3d center, Point3d chordPoint, Point3d overrideCenter, Point3d jogPoint, double jogAngle, string text, ObjectId style)
    { Center = center; ChordPoint = chordPoint; OverrideCenter = overrideCenter; JogPoint = jogPoint; JogAngle = jogAngle; DimensionText = text; DimensionStyle = style; }
    public Point3d Center { get; set; }
    public Point3d ChordPoint { get; set; }
    public Point3d OverrideCenter { get; set; }
    public Point3d JogPoint { get; set; }
    public double JogAngle { get; set; }
    public override double Measurement => Center.DistanceTo(ChordPoint);
    protected override Point3d[] Points { get => new[] { Center, ChordPoint, OverrideCenter, JogPoint }; set => (Center, ChordPoint, OverrideCenter, JogPoint) = (value[0], value[1], value[2], value[3]); }
}

/// <summary>A geometric tolerance frame: its text (codes and values, rows split by ^J), placed at Location along Direction.</summary>
public class FeatureControlFrame : Entity
{
    public FeatureControlFrame() { }
    public FeatureControlFrame(string text, Point3d location, Vector3d normal, Vector3d direction) { Text = text; Location = location; Normal = normal; Direction = direction; }
    public string Text { get; set; } = "";
    public Point3d Location { get; set; }
    public Vector3d Normal { get; set; } = Vector3d.ZAxis;
    public Vector3d Direction { get; set; } = Vector3d.XAxis;
    public ObjectId DimensionStyle { get; set; }
    /// <summary>Rows of cells two text heights tall, each character one text height wide (text height 2.5).</summary>
    protected override IEnumerable<Point3d> ExtentPoints()
    {
        // The size comes from the text alone and DimensionStyle is not read; nanoCAD takes the
        // frame's text height from the dimension style.
        var rows = Text.Split("^J"); double width = rows.Max(r => Math.Max(1, r.Length)) * 2.5, height = rows.Length * 5.0;
        var x = Direction.GetNormal(); var y = Normal.CrossProduct(x);
        return new[] { Location + y * 2.5, Location + y * 2.5 + x * width, Location + y * (2.5 - height), Location + y * (2.5 - height) + x * width };
    }
    public override void TransformBy(Matrix3d m) { Location = Location.TransformBy(m); Direction = Direction.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
}
