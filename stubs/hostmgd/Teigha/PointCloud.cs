// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// A point cloud the user attached: it keeps the path of its source file and the points read from it.
using System.Globalization;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

public class PointCloud : Entity
{
    Point3d[] _points = [];
    public string SourceFileName { get; private set; } = "";
    public IReadOnlyList<Point3d> Points => _points;
    protected override IEnumerable<Point3d> ExtentPoints() => _points;

    /// <summary>
    /// The host's attach command: reads a plain points file (one "x y z" line per point, blank lines
    /// skipped) and appends a cloud holding its points to Model space in one committed transaction.
    /// </summary>
    public static ObjectId Attach(Database database, string path)
    {
        var full = Path.GetFullPath(path);
        var points = File.ReadLines(full).Where(line => line.Trim().Length > 0).Select((line, i) =>
        {
            var xyz = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN).ToArray();
            return xyz.Length == 3 && xyz.All(double.IsFinite) ? new Point3d(xyz) : throw new Runtime.Exception(ErrorStatus.InvalidInput, $"Point {i + 1} is not three finite numbers.");
        }).ToArray();
        if (points.Length == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The points file holds no points.");
        using var tr = database.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var cloud = new PointCloud { SourceFileName = full, _points = points };
        cloud.SetDatabaseDefaults(database);
        var id = model.AppendEntity(cloud);
        tr.AddNewlyCreatedDBObject(cloud, true);
        tr.Commit();
        return id;
    }
}
