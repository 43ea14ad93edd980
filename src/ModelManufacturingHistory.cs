/*
 * Reports the parameters of one model object as an anonymous object ready for serialization, or
 * returns null when the object's type is not handled. Parameters tries the supported feature types
 * in a fixed order and returns the first match. Sketches and extrusions are handed to their own
 * readers. One inventory budget is shared by every list built here, so the section, guide, path,
 * source and dependency ids of one feature must together stay under the size cap. The cancel
 * callback runs before each listed item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge
{
    internal static class ModelManufacturingHistory
    {
        /// <summary>
        /// A missing placement yields null rather than an empty object, and the support face id is
        /// written as a string.
        /// </summary>
        private static object? Placement(IppDefinition? p) => p == null ? null :
            new { placement_type = p.DefType.ToString(), offset1 = p.Param1,
                offset2 = p.Param2, sector = p.Sector,
                support_face_id = p.TargetPlaneId.ToString() };

        internal static object? Parameters(McObjectId id, Action? cancel = null)
        {
            ModelInventoryBudget budget = new(cancel);
            // A null reference becomes a null string, and both cases are charged to the shared
            // budget before the value is returned.
            Func<McObjectId, string?> objectId = reference =>
            {
                string? value = reference.IsNull ? null : reference.ToString();
                budget.Add(value);
                return value;
            };
            // Construction point and axis lists drop null references instead of keeping a null
            // slot, so they can be shorter than the definition parameters.
            if (id.GetObjectOfType<WorkPoint>() is WorkPoint point)
            {
                Multicad.Geometry.Point3d p = point.Position;
                return new { kind = "construction_point",
                    definition = point.DefinitionType.ToString(),
                    position = new[] { p.X, p.Y, p.Z },
                    reference_ids = point.GetDefinitionParams()
                        .Where(x => !x.IsNull).Select(x => x.ID.ToString()).ToArray() };
            }
            if (id.GetObjectOfType<WorkAxis>() is WorkAxis axis)
            {
                using Multicad.Geometry.LineSeg3d l = axis.PositionAsLineSeg;
                return new { kind = "construction_axis",
                    definition = axis.DefinitionType.ToString(),
                    start = new[] { l.StartPoint.X, l.StartPoint.Y, l.StartPoint.Z },
                    end = new[] { l.EndPoint.X, l.EndPoint.Y, l.EndPoint.Z },
                    reference_ids = axis.GetDefinitionParams()
                        .Where(x => !x.IsNull).Select(x => x.ID.ToString()).ToArray() };
            }
            if (id.GetObjectOfType<PlanarSketch>() is PlanarSketch sketch)
                return ModelSketchSupport.Read(sketch);
            if (id.GetObjectOfType<ExtrudeFeature>() is ExtrudeFeature extrusion)
                return ModelExtrusionExtentEditor.Read(extrusion);
            LoftFeature? loft = id.GetObjectOfType<LoftFeature>();
            if (loft != null)
            {
                // A missing section keeps its slot as null and is still charged as a null entry,
                // so positions keep matching section indices.
                string?[] sections = Enumerable.Range(0, loft.SectionsCount)
                    .Select(i =>
                    {
                        cancel?.Invoke();
                        SketchProfile? p = loft.GetSection(i);
                        if (p == null)
                        {
                            budget.Add<object?>(null);
                            return null;
                        }
                        return objectId(p.ID);
                    }).ToArray();
                string?[]?[] guides = Enumerable.Range(0, loft.GuideRailsCount)
                    .Select(i =>
                    {
                        cancel?.Invoke();
                        // When a rail's parameter list is missing, the whole rail becomes null
                        // rather than an empty array.
                        return loft.GetGuideRailsParams(i)?.Select(p =>
                        {
                            cancel?.Invoke();
                            if (p == null)
                            {
                                budget.Add<object?>(null);
                                return null;
                            }
                            return objectId(p.ID);
                        }).ToArray();
                    }).ToArray();
                // sections_complete is false for a loft with no sections. guide_bindings_complete
                // needs each rail to be a non-empty array of non-null ids, but with zero rails All
                // returns true. path_id is read only in path mode.
                return new { kind = "loft", profile_id = loft.ProfileID.ToString(),
                    section_profile_ids = sections,
                    sections_complete = sections.Length != 0 && sections.All(s => s != null),
                    loft_type = loft.LoftType.ToString(), closed = loft.Closed,
                    path_id = loft.LoftType == LoftType.Path ? loft.Path?.ID.ToString() : null,
                    guide_ids = guides,
                    guide_bindings_complete = guides.All(g =>
                        g is { Length: > 0 } && g.All(s => s != null)) };
            }
            ExtrudeAlongPathFeature? sweep = id.GetObjectOfType<ExtrudeAlongPathFeature>();
            if (sweep != null)
            {
                // path_bindings_complete needs at least one path parameter, with no null entry and
                // no null id; unlike the id list, it checks IsNull on each id.
                List<McGeomParam>? path = sweep.GetPath();
                return new { kind = "sweep", profile_id = sweep.ProfileID.ToString(),
                    orientation = sweep.ProfileOrientation.ToString(),
                    taper_angle = sweep.Angle, part_operation = sweep.PartOperation.ToString(),
                    taper_variable_id = sweep.TaperAngleParamVarID.ToString(),
                    path_ids = path?.Select(p =>
                    {
                        cancel?.Invoke();
                        if (p == null)
                        {
                            budget.Add<object?>(null);
                            return null;
                        }
                        return objectId(p.ID);
                    }).ToArray(),
                    path_bindings_complete = path is { Count: > 0 } && path.All(p => p != null && !p.ID.IsNull) };
            }
            HoleFeature? hole = id.GetObjectOfType<HoleFeature>();
            // Angles arrive in radians and are reported in degrees, so a seat angle of π/2 comes
            // out as 90.
            if (hole != null) return new { kind = "hole", diameter = hole.Diameter,
                through = hole.IsFullDepth, depth = hole.Depth,
                seat = hole.SeatType.ToString(), seat_diameter = hole.SeatDiameter,
                seat_depth = hole.SeatDepth, seat_angle_degrees = hole.SeatAngle * 180.0 / Math.PI,
                flat_bottom = hole.FlatBottom, bottom_angle_degrees = hole.BottomAngle * 180.0 / Math.PI,
                face_id = hole.FaceId.ToString(), terminal_face_id = hole.TerminalFaceId.ToString(),
                placement = Placement(hole.GetPlacement()),
                thread_id = hole.GetThread()?.ID.ToString() };
            // Thread values are read straight from the feature, and the representation field is a
            // fixed label.
            if (id.GetObjectOfType<ThreadFeature>() is ThreadFeature thread)
                return new { kind = "thread", pitch = thread.Pitch, right_handed = thread.IsRight,
                    @internal = thread.IsInternal, full_length = thread.IsFullLength,
                    length = thread.Length, minimum_diameter = thread.MinDiameter,
                    maximum_diameter = thread.MaxDiameter, designation = thread.Designation,
                    face_id = thread.ThreadFaceId.ToString(),
                    front_edge_id = thread.FrontEdgeId.ToString(),
                    pitch_variable_id = thread.PitchVarID.ToString(),
                    length_variable_id = thread.LengthVarID.ToString(),
                    representation = "native_thread_feature_helical_brep_unverified" };
            CircularPatternFeature? circular = id.GetObjectOfType<CircularPatternFeature>();
            if (circular != null)
            {
                // The axis is read through index 0, and a null result is reported as incomplete
                // direction bindings rather than as an error.
                ModelPatternDirectionBinding? direction = NativePatternObservation.TryRead(circular, 0);
                List<ArrayElementIndex>? suppressed = circular.GetSuppressedElementsIndices();
                // A missing suppressed list is reported as an empty array with
                // suppressed_elements_complete set to false, so callers can tell it apart from a
                // pattern with no suppressed elements.
                return new { kind = "circular_pattern", count = circular.Size,
                    angle_degrees = circular.Angle * 180.0 / Math.PI,
                    count_variable_id = circular.CountParamVarID.ToString(),
                    angle_variable_id = circular.AngleParamVarID.ToString(),
                    axis = direction,
                    direction_bindings_complete = direction != null,
                    source_item_ids = Enumerable.Range(0, circular.SourceItemsCount).Select(index =>
                        {
                            cancel?.Invoke();
                            string source = circular.GetSourceItemFeature(index).ToString();
                            budget.Add(source);
                            return source;
                        }).ToArray(),
                    has_sub_feature_items = circular.HasSubFeatureItems,
                    suppressed_elements = (suppressed ?? new List<ArrayElementIndex>()).Select(index =>
                        {
                            cancel?.Invoke();
                            return new[] { index.Index1, index.Index2 };
                        }).ToArray(),
                    suppressed_elements_complete = suppressed != null };
            }
            MirrorFeature? mirror = id.GetObjectOfType<MirrorFeature>();
            // Dependencies come from GetDependsOn with both flags false, and a null list is
            // reported as an empty array.
            if (mirror != null) return new { kind = "mirror",
                source_item_ids = Enumerable.Range(0, mirror.SourceItemsCount).Select(index =>
                    {
                        cancel?.Invoke();
                        string source = mirror.GetSourceItemFeature(index).ToString();
                        budget.Add(source);
                        return source;
                    }).ToArray(),
                has_sub_feature_items = mirror.HasSubFeatureItems,
                dependency_ids = (mirror.GetDependsOn(false, false) ??
                    new List<McObjectId>()).Select(x =>
                    {
                        cancel?.Invoke();
                        string value = x.ToString();
                        budget.Add(value);
                        return value;
                    }).ToArray() };
            // Any other object type yields null instead of an error.
            return null;
        }
    }
}
