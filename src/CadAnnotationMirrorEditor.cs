/*
 * 2D mirror of annotations that must stay readable: the text's box or anchor is mirrored, but its
 * reading direction is not. Of the two right-handed frames left after a reflection (baseline
 * reversed, or up reversed), the one whose baseline stays nearer the original is kept.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadAnnotationMirrorEditor
{
    internal static bool Supported(Type type) => type == typeof(DBText) || type == typeof(MText) || type == typeof(FeatureControlFrame);

    internal static string[] Warnings() => new[] {
        "ANNOTATION_MIRROR_READABLE: Mirrored text and feature-control frames keep a readable direction; their placement is mirrored and native layout may reflow. Inspect the result. Recovery/Undo is not guaranteed." };

    /// <summary>
    /// The readable baseline after mirroring direction d (up u) by m, and whether the baseline
    /// (true) or the up vector (false) was reversed.
    /// </summary>
    static (Vector3d Direction, bool Reversed) Readable(Vector3d d, Vector3d u, Matrix3d m)
    {
        Vector3d dm = d.TransformBy(m), um = u.TransformBy(m);
        return (-dm).DotProduct(d) >= dm.DotProduct(d) ? (-dm, true) : (dm, false);
    }

    internal static void Mirror(Entity entity, Matrix3d m)
    {
        switch (entity)
        {
            case DBText text:
            {
                Vector3d d = new(Math.Cos(text.Rotation), Math.Sin(text.Rotation), 0), u = new(-Math.Sin(text.Rotation), Math.Cos(text.Rotation), 0);
                var (direction, reversed) = Readable(d, u, m);
                var width = Math.Max(1, text.TextString.Length) * text.Height * text.WidthFactor;
                // The new start is the mirrored image of the corner that now begins the baseline.
                text.Position = (text.Position + (reversed ? d * width : u * text.Height)).TransformBy(m);
                text.AlignmentPoint = text.AlignmentPoint.TransformBy(m);
                text.Rotation = Math.Atan2(direction.Y, direction.X);
                break;
            }
            case MText text:
            {
                var d = text.Direction; var u = text.Normal.CrossProduct(d);
                var (direction, _) = Readable(d, u, m);
                text.Location = text.Location.TransformBy(m);
                text.Rotation = Math.Atan2(direction.Y, direction.X);
                break;
            }
            case FeatureControlFrame frame:
            {
                var d = frame.Direction.GetNormal(); var u = frame.Normal.CrossProduct(d);
                frame.Location = frame.Location.TransformBy(m);
                frame.Direction = Readable(d, u, m).Direction;
                break;
            }
            default: entity.TransformBy(m); break;
        }
    }
}
