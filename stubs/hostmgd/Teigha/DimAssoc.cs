// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// Dimension associativity: which entity and object snap each dimension point follows.
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

public enum ObjectSnapModes { ModeStart = 1, ModeEnd = 2, ModeMid = 4, ModeCenter = 8 }

/// <summary>
/// The association of a dimension with the entities it measures, kept in the dimension's extension
/// dictionary under DictionaryKey: per point (0 the first extension line, 1 the second) the source
/// entity and the snap on it. UpdateDimension moves the dimension's points to the snaps.
/// </summary>
public sealed class DimAssoc : DBObject
{
    public const string DictionaryKey = "ACAD_DIMASSOC";
    List<(int Point, ObjectId Source, ObjectSnapModes Snap)> _refs = new();
    public ObjectId DimensionId { get; set; }
    /// <summary>One bit per associated point: 1 the first, 2 the second.</summary>
    public int AssocFlags => _refs.Aggregate(0, (flags, r) => flags | 1 << r.Point);
    public void SetPointRef(int point, ObjectId source, ObjectSnapModes snap) { UpgradeOpen(); _refs.RemoveAll(r => r.Point == point); _refs.Add((point, source, snap)); }
    public void RemovePointRef(int point) { UpgradeOpen(); _refs.RemoveAll(r => r.Point == point); }
    public (ObjectId Source, ObjectSnapModes Snap)? GetPointRef(int point) => _refs.FirstOrDefault(r => r.Point == point) is var r && !r.Source.IsNull ? (r.Source, r.Snap) : null;

    /// <summary>Start, end or middle of a line or arc, or the center of a circle or arc.</summary>
    public static Point3d Evaluate(Entity source, ObjectSnapModes snap) => (source, snap) switch
    {
        (Curve c, ObjectSnapModes.ModeStart) when source is not Circle => c.StartPoint,
        (Curve c, ObjectSnapModes.ModeEnd) when source is not Circle => c.EndPoint,
        (Line or Arc, ObjectSnapModes.ModeMid) => ((Curve)source).PointAt((((Curve)source).StartParam + ((Curve)source).EndParam) / 2),
        (Circle c, ObjectSnapModes.ModeCenter) => c.Center,
        (Arc a, ObjectSnapModes.ModeCenter) => a.Center,
        _ => throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No {snap} snap on a {source.GetType().Name}."),
    };

    public void UpdateDimension()
    {
        if (DimensionId.Target is not Dimension dimension) throw new Runtime.Exception(ErrorStatus.NullObjectId, "The association has no dimension.");
        Database.TransactionManager.TopTransaction?.Track(dimension);
        foreach (var (point, source, snap) in _refs)
        {
            var at = Evaluate(source.Target as Entity ?? throw new Runtime.Exception(ErrorStatus.WasErased, "A source is gone."), snap);
            switch (dimension, point)
            {
                case (AlignedDimension d, 0): d.XLine1Point = at; break;
                case (AlignedDimension d, 1): d.XLine2Point = at; break;
                case (RotatedDimension d, 0): d.XLine1Point = at; break;
                case (RotatedDimension d, 1): d.XLine2Point = at; break;
                default: throw new Runtime.Exception(ErrorStatus.NotApplicable, "Only aligned and rotated dimensions take point associations.");
            }
        }
        dimension.RecomputeDimensionBlock(true);
    }
}
