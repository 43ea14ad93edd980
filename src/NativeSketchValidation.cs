using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Parses native sketch input from its wire form: an array of {key, kind, points, radius} with
/// points as [x, y, z] in WCS, and the constraints to add with it. Each primitive needs a unique
/// key, the point count of its kind (line 2, arc 3: start, a point on it, end; circle 1: the center,
/// with a positive radius), and every point on the plane; a line needs distinct ends and an arc
/// distinct ends and a middle point off their chord. Failures are INVALID_ARGUMENT naming the field.
/// </summary>
internal static class NativeSketchValidation
{
    internal static NativeSketchInitialization Parse(JsonElement geometry, JsonElement constraints, SketchPlaneSpec plane, string field)
    {
        DrawingWorkplaneNative.Matrix(plane);
        Need(geometry.ValueKind == JsonValueKind.Array && geometry.GetArrayLength() > 0, field, "Sketch geometry must be a non-empty array.");
        Need(constraints.ValueKind == JsonValueKind.Array && constraints.GetArrayLength() == 0, field + ".constraints", "No constraints are taken when a sketch is initialized.");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<NativeSketchPrimitive>();
        foreach (var (item, index) in geometry.EnumerateArray().Select((item, index) => (item, index)))
        {
            var at = $"{field}[{index}]";
            Need(item.ValueKind == JsonValueKind.Object, at, "Each primitive is an object.");
            var key = item.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString()! : null;
            Need(key is not null && keys.Add(key), at + ".key", "Each primitive needs a unique string key.");
            var kind = item.TryGetProperty("kind", out k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            var count = kind switch { "line" => 2, "arc" => 3, "circle" => 1, _ => 0 };
            Need(count > 0, at + ".kind", "kind must be line, arc or circle.");
            var list = item.TryGetProperty("points", out var p0) ? p0 : default;
            Need(list.ValueKind == JsonValueKind.Array && list.GetArrayLength() == count
                && list.EnumerateArray().All(p => p.ValueKind == JsonValueKind.Array && p.GetArrayLength() == 3 && p.EnumerateArray().All(c => c.ValueKind == JsonValueKind.Number && double.IsFinite(c.GetDouble()))),
                at + ".points", $"A {kind} needs {count} points of three finite coordinates.");
            var points = list.EnumerateArray().Select(p => new Point3(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble())).ToArray();
            var radius = kind == "circle" && item.TryGetProperty("radius", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetDouble() : 0;
            Need(kind != "circle" || double.IsFinite(radius) && radius > 0, at + ".radius", "A circle needs a finite positive radius.");
            var tolerance = 1e-9 * Math.Max(1, points.Append(plane.Origin).Max(p => Math.Max(Math.Abs(p.X), Math.Max(Math.Abs(p.Y), Math.Abs(p.Z)))) + radius);
            var local = points.Select(p => ModelExtrusionGeometry.Local(plane, p)).ToArray();
            Need(local.All(l => Math.Abs(l.Offset) <= tolerance), at + ".points", "Every point must lie on the sketch plane.");
            var (a, m, b) = (local[0].Point, local[count / 2].Point, local[count - 1].Point);
            var chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            Need(kind == "circle" || chord > tolerance, at + ".points", "A curve needs distinct ends.");
            Need(kind != "arc" || Math.Abs((b.X - a.X) * (m.Y - a.Y) - (b.Y - a.Y) * (m.X - a.X)) / chord > tolerance, at + ".points", "An arc's middle point must lie off the chord of its ends.");
            items.Add(new(key!, kind!, points, radius));
        }
        return new(plane, items.ToArray());
    }

    private static void Need(bool condition, string field, string message)
    { if (!condition) throw new DomainException("INVALID_ARGUMENT", message, false, new { field }); }
}
