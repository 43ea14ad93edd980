using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NanoCADBridge.Tests;

/// <summary>Opens a fresh drawing in the stand-in host for one test and closes it afterwards.</summary>
public sealed class Drawing : IDisposable
{
    public Drawing(bool readOnly = false) { Document = Application.DocumentManager.Open(Path.Combine(Path.GetTempPath(), $"test-{Guid.NewGuid():N}.dwg"), readOnly); }
    public Document Document { get; }
    public Database Database => Document.Database;

    /// <summary>Appends entities to Model space in one committed transaction and returns their ids.</summary>
    public ObjectId[] Append(params Entity[] entities)
    {
        using var tr = Database.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var ids = entities.Select(model.AppendEntity).ToArray();
        tr.Commit();
        return ids;
    }

    public ObjectId Line(double x = 0) => Append(new Line(new Point3d(x, 0, 0), new Point3d(x + 10, 0, 0)))[0];

    public void Dispose() => Application.DocumentManager.Close(Document);
}
