/*
 * Serializes every curve of a planar sketch in world coordinates, together with the frame that
 * maps sketch coordinates to WCS. The frame is measured by transforming the sketch origin and two
 * unit points. Each element is dispatched on its native geometry type, and polylines are expanded
 * segment by segment. The budget callback runs before each native step, element and segment, so it
 * can abort a long read by throwing. Native geometry objects are disposed in a finally block
 * whether or not reading succeeds.
 */
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
namespace NanoCADBridge;

/// <summary>Reads MCS sketch curve geometry with native sketch-to-WCS coordinates.</summary>
internal static class SketchGeometryReader
{
    internal static object Read(PlanarSketch sketch, Action budget, Action<object>? account = null)
    {
        budget();
        var geometry = sketch.GetAllItemsGeometry();
        // Null geometry is an error, so an empty elements list means the sketch reported no items.
        if (geometry is null) throw new DomainException("SKETCH_GEOMETRY_UNAVAILABLE", "Native sketch geometry is unavailable; no empty-sketch claim is made.");
        // Everything after the fetch sits inside try, so the native values are disposed even when
        // a budget or validation exception escapes.
        try
        {
            budget();
            var origin = sketch.TransformPointSketchToWorld(Point3d.Origin);
            // Differences of transformed points give the WCS step for one sketch unit along each
            // axis. They are reported as measured, not normalized.
            var xProbe = sketch.TransformPointSketchToWorld(new Point3d(1, 0, 0)) - origin;
            var yProbe = sketch.TransformPointSketchToWorld(new Point3d(0, 1, 0)) - origin;
            // Cross product of the two steps. For example, x step (1,0,0) and y step (0,1,0) give
            // (0,0,1) with length 1, so the normal is (0,0,1).
            var crossProduct = new Vector3d(xProbe.Y * yProbe.Z - xProbe.Z * yProbe.Y, xProbe.Z * yProbe.X - xProbe.X * yProbe.Z, xProbe.X * yProbe.Y - xProbe.Y * yProbe.X);
            var crossProductLength = Math.Sqrt(crossProduct.X * crossProduct.X + crossProduct.Y * crossProduct.Y + crossProduct.Z * crossProduct.Z);
            // Parallel or zero steps give a length near zero, and any NaN gives a non-finite
            // length. Either stops the read, since no normal can be formed.
            if (!double.IsFinite(crossProductLength) || crossProductLength < 1e-12) throw new DomainException("SKETCH_FRAME_UNAVAILABLE", "Native sketch coordinates did not provide a finite plane basis.");
            var normal = new Vector3d(crossProduct.X / crossProductLength, crossProduct.Y / crossProductLength, crossProduct.Z / crossProductLength);
            var frame = new { origin_wcs = Point(origin), x_step_wcs = Vector(xProbe), y_step_wcs = Vector(yProbe), plane_normal_wcs = Vector(normal), basis_scope = "native_sketch_coordinates_to_WCS_steps_not_assumed_unit_axes" };
            budget();
            var items = new List<object>();
            bool complete = true;
            // Ordering by the ordinal string form of each ID makes element order repeatable across
            // reads of the same sketch.
            foreach (var pair in geometry.OrderBy(pair => pair.Key.ToString(), StringComparer.Ordinal))
            {
                budget();
                if (pair.Key.IsNull) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Sketch geometry has an empty element identity.");
                object? data = null;
                // Each typed accessor result is disposed right after it is serialized. A null
                // value or an unlisted type leaves data null, which marks the element unsupported
                // instead of failing.
                if (pair.Value?.GeometryType == EntityGeometryType.Line) using (var line = pair.Value.LineSeg) data = Line(line);
                else if (pair.Value?.GeometryType == EntityGeometryType.CircArc) using (var arc = pair.Value.CircArc) data = Arc(arc);
                else if (pair.Value?.GeometryType == EntityGeometryType.Nurb) using (var nurb = pair.Value.Nurb) data = NativeSketchCurveGeometry.Spline(nurb, budget);
                else if (pair.Value?.GeometryType == EntityGeometryType.Ellipse) using (var ellipse = pair.Value.EllipArc) data = NativeSketchCurveGeometry.Ellipse(ellipse, budget);
                else if (pair.Value?.GeometryType == EntityGeometryType.Polyline) using (var curve = pair.Value.Polyline) using (var segments = curve.Segments)
                {
                    // With a uint index compared against an int, a negative count would make the
                    // loop run zero times and report an empty polyline as complete.
                    int count = segments.Count;
                    if (count < 0) throw new DomainException("ANALYSIS_LIMIT_EXCEEDED", "Native polyline returned an invalid segment count.");
                    List<object?> returned = [];
                    // A ModelInventoryBudget is built only when an account callback is supplied,
                    // and every segment row is added to it.
                    var budgeted = account is null ? null : new ModelInventoryBudget(budget);
                    bool supported = true;
                    for (uint i = 0; i < count; ++i)
                    {
                        budget();
                        var type = segments.SegType(i);
                        object? item = null;
                        if (type == SegPlType.Line) using (var x = segments.GetLineSegAt(i)) item = Line(x);
                        else if (type == SegPlType.Arc) using (var x = segments.GetArcSegAt(i)) item = Arc(x);
                        else if (type == SegPlType.NurbsCurve) using (var x = segments.GetNurbSegAt(i)) item = NativeSketchCurveGeometry.Spline(x, budget);
                        else if (type == SegPlType.Ellips) using (var x = segments.GetEllipsSegAt(i)) item = NativeSketchCurveGeometry.Ellipse(x, budget);
                        // One unsupported segment marks this polyline, and through it the whole
                        // sketch, as incomplete, but the remaining segments are still read.
                        if (item is null) supported = false;
                        var row = new { index = i, native_segment_type = type.ToString(), status = item is null ? "unsupported_geometry" : "read", geometry = item, unavailable_reason = item is null ? "native_segment_type_not_yet_serialized" : null };
                        budgeted?.Add(row);
                        returned.Add(row);
                    }
                    if (!supported) complete = false;
                    data = new { kind = "polyline", closed = curve.IsClosed(), segments = returned, geometry_details_complete = supported, segment_index_scope = "geometry_order_only_not_constraint_subentity_identity" };
                }
                // Any element without serialized data clears the sketch-level completeness flag.
                if (data is null) complete = false;
                var runtimeType = pair.Value?.GetType().FullName;
                string? nativeGeometryType = pair.Value?.GeometryType.ToString();
                var element = new { element_id = pair.Key.ToString(), runtime_type = runtimeType, geometry_type = nativeGeometryType, status = data is null ? "unsupported_geometry" : "read", geometry = data, unavailable_reason = data is null ? "native_geometry_type_not_yet_serialized" : null };
                // The account callback sees each element after its segments were counted and
                // before it joins the result.
                account?.Invoke(element);
                items.Add(element);
            }
            return new { kind = "sketch", sketch_id = sketch.ID.ToString(), coordinate_system = "WCS", length_unit = "drawing_units", frame, identity_scope = "bridge_document_revision", geometry_details_complete = complete, elements = items, constraints = "not_read_or_evaluated" };
        }
        finally { foreach (var boxed in geometry.Values.Distinct(ReferenceEqualityComparer.Instance)) if (boxed is IDisposable disposable) disposable.Dispose(); }
    }
    internal static object Line(LineSeg3d line) => new { kind = "line", start = Point(line.StartPoint), end = Point(line.EndPoint) };
    /// <summary>
    /// Start and end angles are passed through as native radians measured from the reference
    /// direction, with no normalization.
    /// </summary>
    internal static object Arc(CircArc3d arc) => new { kind = "circular_arc", center = Point(arc.Center), radius = Finite(arc.Radius), normal = Vector(arc.Normal), reference_direction = Vector(arc.RefVector), start_angle = Finite(arc.StartAng), end_angle = Finite(arc.EndAng), angle_unit = "radians" };
    /// <summary>
    /// Every coordinate and scalar passes through here, so a single NaN or infinity throws
    /// INVALID_GEOMETRY and fails the whole read instead of emitting a partial element.
    /// </summary>
    private static double Finite(double value) => double.IsFinite(value) ? value : throw new DomainException("INVALID_GEOMETRY", "Non-finite sketch geometry.");
    private static double[] Point(Point3d point) => [Finite(point.X), Finite(point.Y), Finite(point.Z)];
    private static double[] Vector(Vector3d vector) => [Finite(vector.X), Finite(vector.Y), Finite(vector.Z)];
}
