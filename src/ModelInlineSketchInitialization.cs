/*
 * Converts a measured inline profile into validated native sketch input in world coordinates.
 * Input maps every 2D point through the spec's plane. It then builds either a single circle
 * primitive or one primitive per contour curve, and passes the array to Validate. Validate
 * reshapes the primitives into wire objects and runs the shared native sketch parser. Any parser
 * failure comes back as one inline-profile error that carries the parser's own code, message and
 * details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NanoCAD.Contracts;

namespace NanoCADBridge
{
    /// <summary>Bind one measured inline profile to native sketch initialization without importing local IDs.</summary>
    internal static class ModelInlineSketchInitialization
    {
        internal static NativeSketchInitialization Input(
            ModelExtrusionSpec spec,
            Action cancel)
        {
            Point3 World(Point2 point) => ModelExtrusionGeometry.World(spec.Plane, point);
            // A circle needs only its world center and radius, so it skips curve building and
            // becomes the sole primitive, keyed contour_0.
            if (spec.Profile.Kind == "circle")
            {
                NativeSketchPrimitive[] circle =
                    new[] { new NativeSketchPrimitive("contour_0", "circle",
                    new[] { World(spec.Profile.Center) }, spec.Profile.Radius) };
                return Validate(circle, spec.Plane, cancel);
            }
            Point2[] vertices = spec.Profile.Vertices;
            // Profiles that are not polycurves are treated as closed polygons: the modulo wraps
            // the last edge back to the start, so four vertices give edges 0-1, 1-2, 2-3 and 3-0.
            SketchConstraintCurve[] curves = spec.Profile.Kind == "polycurve" ?
                ModelPolycurve.Curves(spec.Profile, cancel) :
                Enumerable.Range(0, vertices.Length).Select(i => new SketchConstraintCurve(
                    i.ToString(), "line", vertices[i], vertices[(i + 1) % vertices.Length])).ToArray();
            List<NativeSketchPrimitive> contour = new();
            foreach (SketchConstraintCurve curve in curves)
            {
                cancel();
                // Lines carry two points; any other curve kind carries start, midpoint and end, so
                // each arc is fixed by three world points.
                Point3[] points = curve.Kind == "line" ? new[] { World(curve.Start), World(curve.End) } :
                    new[] { World(curve.Start), World(ModelPolycurve.Midpoint(curve)), World(curve.End) };
                // Keys follow insertion order, giving contour_0, contour_1 and so on, whatever the
                // source curve keys were.
                contour.Add(new NativeSketchPrimitive("contour_" + contour.Count,
                    curve.Kind, points));
            }
            return Validate(contour.ToArray(), spec.Plane, cancel);
        }

        private static NativeSketchInitialization Validate(
            NativeSketchPrimitive[] geometry,
            SketchPlaneSpec plane,
            Action cancel)
        {
            object[] wire = geometry.Select(item =>
            {
                cancel();
                double[][] points = item.Points.Select(point => new[] {
                    point.X, point.Y, point.Z }).ToArray();
                // Only circles get a radius field; every other primitive is sent as key, kind and
                // points alone.
                return item.Kind == "circle" ?
                    (object)new { key = item.Key, kind = item.Kind, points,
                        radius = item.Radius } :
                    new { key = item.Key, kind = item.Kind, points };
            }).ToArray();
            try
            {
                // The second input list is empty, so only the contour geometry is checked against
                // the plane.
                return NativeSketchValidation.Parse(
                    Wire.Element(wire), Wire.Element(Array.Empty<object>()), plane,
                    "profile.native_inputs");
            }
            catch (DomainException exception)
            {
                throw new DomainException(
                    "INLINE_PROFILE_NATIVE_INPUT_UNAVAILABLE",
                    "The inline contour is outside the retained native input adapter's supported range. " +
                        "No append started. Inspect validation_details for the exact field or arc condition.",
                    false,
                    new { validation_code = exception.Error.code, validation_message = exception.Message,
                        validation_details = exception.Error.details });
            }
        }
    }
}
