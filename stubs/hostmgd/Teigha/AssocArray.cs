// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// Associative rectangular arrays.
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

/// <summary>
/// A rectangular associative array: a reference to an anonymous items block that holds one
/// reference to the anonymous source block per grid cell. It keeps its grid and its source block,
/// and Evaluate rebuilds the items from them.
/// </summary>
public sealed class AssocArray : BlockReference
{
    AssocArray(ObjectId items, ObjectId source) : base(Point3d.Origin, items) { SourceBlockId = source; }
    public ObjectId SourceBlockId { get; }
    public int Rows { get; set; } = 1;
    public int Columns { get; set; } = 1;
    public double RowSpacing { get; set; }
    public double ColumnSpacing { get; set; }
    /// <summary>The live item references, one per grid cell after Evaluate.</summary>
    public ObjectId[] ItemIds => BlockTableRecord.Target is BlockTableRecord items ? items.Entities.Where(id => !id.IsErased).ToArray() : [];

    /// <summary>
    /// Moves the sources (top-level entities of one space) into a new source block and puts the
    /// array in their space, on the first source's layer, evaluated.
    /// </summary>
    public static AssocArray CreateRectangular(ObjectIdCollection sources, int rows, int columns, double rowSpacing, double columnSpacing)
    {
        var entities = sources.Select(id => id.Target as Entity ?? throw new Runtime.Exception(ErrorStatus.WrongObjectType, "Array sources are entities.")).ToArray();
        if (entities.Length == 0 || entities.Any(e => e.OwnerId != entities[0].OwnerId)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Array sources share one owner.");
        var db = entities[0].Database; var blocks = (BlockTable)db.BlockTableId.Target!;
        BlockTableRecord NewBlock() { var record = new BlockTableRecord { Name = Enumerable.Range(1, int.MaxValue).Select(n => "*U" + n).First(name => !blocks.Has(name)) }; blocks.Add(record); return record; }
        var source = NewBlock();
        foreach (var entity in entities) { source.AppendEntity((Entity)entity.Clone()); entity.Erase(); }
        var array = new AssocArray(NewBlock().ObjectId, source.ObjectId) { Rows = rows, Columns = columns, RowSpacing = rowSpacing, ColumnSpacing = columnSpacing, LayerId = entities[0].LayerId };
        ((BlockTableRecord)entities[0].OwnerId.Target!).AppendEntity(array);
        array.Evaluate();
        return array;
    }

    public void Evaluate()
    {
        if (Rows < 1 || Columns < 1) throw new Runtime.Exception(ErrorStatus.InvalidInput, "An array has at least one row and column.");
        UpgradeOpen();
        var items = (BlockTableRecord)BlockTableRecord.Target!;
        foreach (var id in ItemIds) id.Target!.Erase();
        for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
                items.AppendEntity(new BlockReference(new Point3d(column * ColumnSpacing, row * RowSpacing, 0), SourceBlockId));
    }
}
