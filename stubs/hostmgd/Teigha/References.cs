// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// Attached images and underlays, multiple inserts, and 2D polylines: kept and bounded, not drawn.
using Teigha.Geometry;

namespace Teigha.DatabaseServices;

public class RasterImageDef : DBObject
{
    public string SourceFileName { get; set; } = "";
    const string Key = "ACAD_IMAGE_DICT";
    static DBDictionary Root(Database db) => (DBDictionary)db.NamedObjectsDictionaryId.Target!;
    /// <summary>The dictionary of image definitions, by name; null until created.</summary>
    public static ObjectId GetImageDictionary(Database db) => Root(db).Contains(Key) ? Root(db).GetAt(Key) : ObjectId.Null;
    public static ObjectId CreateImageDictionary(Database db) => Root(db).SetAt(Key, new DBDictionary());
}

/// <summary>An image placed by its lower-left corner and its u and v edge vectors.</summary>
public class RasterImage : Entity
{
    public ObjectId ImageDefId { get; set; }
    public bool ShowImage { get; set; } = true;
    public Point3d Origin { get; set; }
    public Vector3d U { get; set; } = Vector3d.XAxis;
    public Vector3d V { get; set; } = Vector3d.YAxis;
    public CoordinateSystem3d Orientation { get => new(Origin, U, V); set => (Origin, U, V) = (value.Origin, value.Xaxis, value.Yaxis); }
    protected override IEnumerable<Point3d> ExtentPoints() => [Origin, Origin + U, Origin + V, Origin + U + V];
    public override void TransformBy(Matrix3d m) { var (u, v) = (Origin + U, Origin + V); Origin = Origin.TransformBy(m); U = u.TransformBy(m) - Origin; V = v.TransformBy(m) - Origin; }
}

/// <summary>An underlay placed by position and scale over a unit sheet, shown while IsOn.</summary>
public abstract class UnderlayReference : Entity
{
    public bool IsOn { get; set; } = true;
    public Point3d Position { get; set; }
    public Scale3d ScaleFactors { get; set; } = new(1);
    protected override IEnumerable<Point3d> ExtentPoints() => [Position, Position + new Vector3d(ScaleFactors.X, ScaleFactors.Y, 0)];
    public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
}

public class DwfReference : UnderlayReference { }
public class DgnReference : UnderlayReference { }
public class PdfReference : UnderlayReference { }

/// <summary>A block reference repeated over a grid of rows and columns.</summary>
public class MInsertBlock : BlockReference
{
    public MInsertBlock(Point3d position, ObjectId blockTableRecord, int columns, int rows, double columnSpacing, double rowSpacing) : base(position, blockTableRecord)
    { Columns = columns; Rows = rows; ColumnSpacing = columnSpacing; RowSpacing = rowSpacing; }
    public int Columns { get; set; }
    public int Rows { get; set; }
    public double ColumnSpacing { get; set; }
    public double RowSpacing { get; set; }
}

/// <summary>A 2D polyline: straight segments through its vertices in the plane of its normal.</summary>
public class Polyline2d : Polyline { }
