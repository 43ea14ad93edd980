// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// What Entity.Explode breaks an entity into.
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

static class Exploder
{
    /// <summary>
    /// A block reference (an associative array too) gives copies of its definition's members moved
    /// by its block transform, attribute definitions left out; a polyline gives one line or arc per
    /// segment with the polyline's properties. The pieces are in no database.
    /// </summary>
    internal static void Explode(Entity entity, DBObjectCollection into)
    {
        switch (entity)
        {
            case BlockReference reference when reference.BlockTableRecord.Target is BlockTableRecord block:
                var transform = reference.BlockTransform;
                foreach (ObjectId id in block)
                    if (id.Target is Entity { IsErased: false } member and not AttributeDefinition)
                    { var copy = (Entity)member.Clone(); copy.TransformBy(transform); into.Add(copy); }
                break;
            case Polyline polyline:
                int segments = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
                for (int i = 0; i < segments; i++)
                {
                    Point3d a = polyline.GetPoint3dAt(i), b = polyline.GetPoint3dAt((i + 1) % polyline.NumberOfVertices);
                    if (a.IsEqualTo(b)) continue;
                    Curve piece = polyline.GetBulgeAt(i) == 0 ? new Line(a, b) : Arc(a, polyline.PointAt(i + 0.5), b, polyline.Normal, polyline.GetBulgeAt(i) > 0);
                    piece.LayerId = polyline.LayerId; piece.Color = polyline.Color; piece.LinetypeId = polyline.LinetypeId; piece.LineWeight = polyline.LineWeight;
                    into.Add(piece);
                }
                break;
            default: throw new Runtime.Exception(ErrorStatus.NotApplicable, $"{entity.GetType().Name} cannot be exploded.");
        }
    }

    /// <summary>The arc through a, m and b; a clockwise arc is the counter-clockwise one from b to a.</summary>
    static Arc Arc(Point3d a, Point3d m, Point3d b, Vector3d normal, bool counterClockwise)
    {
        Vector3d u = m - a, v = b - a, w = u.CrossProduct(v);
        var center = a + (v.CrossProduct(w) * u.DotProduct(u) + w.CrossProduct(u) * v.DotProduct(v)) / (2 * w.DotProduct(w));
        Vector3d x = normal.GetPerpendicularVector(), y = normal.CrossProduct(x);
        double Angle(Point3d p) => Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x));
        return new Arc(center, normal, center.DistanceTo(a), counterClockwise ? Angle(a) : Angle(b), counterClockwise ? Angle(b) : Angle(a));
    }
}
