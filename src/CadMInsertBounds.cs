/*
 * Computes the extents of a whole multiple-insert grid. It shifts one instance's extents to the
 * four corner cells along the rotated column and row axes, then takes the box around all the
 * shifted corners.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>The bounds of a whole multiple insert: its block's bounds at every row and column of the grid.</summary>
internal static class CadMInsertBounds
{
    public static Extents3d Read(MInsertBlock insert, Action cancel)
    {
        if (insert.Rows < 1 || insert.Columns < 1) throw new DomainException("FRAME_BOUNDS_UNAVAILABLE", "The array has no instances.");
        var one = insert.GeometricExtents;
        // The column axis is the Rotation angle turned into the insert's plane. Normal × x gives
        // the row axis, at a right angle to it within that plane.
        var x = new Vector3d(Math.Cos(insert.Rotation), Math.Sin(insert.Rotation), 0).TransformBy(Matrix3d.PlaneToWorld(insert.Normal));
        var y = insert.Normal.CrossProduct(x);
        var points = new List<Point3d>();
        // Shifts grow linearly with row and column, so the corner cells reach the extremes. 3 rows
        // by 4 columns visit r in {0, 2} and c in {0, 3}; a 1×1 grid repeats cell 0, which is
        // harmless.
        foreach (var r in new[] { 0, insert.Rows - 1 })
            foreach (var c in new[] { 0, insert.Columns - 1 })
            {
                cancel();
                var shift = x * (c * insert.ColumnSpacing) + y * (r * insert.RowSpacing);
                points.Add(one.MinPoint + shift); points.Add(one.MaxPoint + shift);
            }
        return Extents3d.Of(points);
    }
}
