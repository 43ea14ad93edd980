/*
 * Resolves each requested handle to an entity, measures it, and, when asked, finds the shortest
 * distance for each pair of entities. The result packs items, pairwise gaps, summed lengths and
 * areas, and combined extents, and is checked against the response budget. Segment lists are built
 * once per target, and Distance compares them run by run, pruning by box gap. Native exceptions
 * met while measuring become DEGENERATE_GEOMETRY errors that carry the entity's summary.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// analyze_geometry: measures ordinary top-level entities (lengths of curves, areas of closed
/// curves and hatches, extents, positions) and the shortest distances between them. Distances are
/// measured between segments: lines and straight polyline segments exactly, other curves in short
/// chords; entities without curve geometry are measured between their extents.
/// </summary>
internal static class GeometryAnalyzer
{
    internal sealed record Measurement(EntitySummary summary, object? extents, double? length, double? area, bool? closed, double[]? start, double[]? end, double[]? position);
    internal sealed record Gap(string from, string to, double? distance, string method, double[][]? closest_points);
    /// <summary>
    /// Segments is null when distances are off or no segment could be built; Distance then falls
    /// back to extents.
    /// </summary>
    sealed record Target(Entity Entity, EntitySummary Summary, Extents3d? Extents, List<(Point3d a, Point3d b)>? Segments);

    static double[] P(Point3d p) => [p.X, p.Y, p.Z];
    static object? Box(Extents3d? box) => box is { } b ? new { min = P(b.MinPoint), max = P(b.MaxPoint), size = new[] { b.MaxPoint.X - b.MinPoint.X, b.MaxPoint.Y - b.MinPoint.Y, b.MaxPoint.Z - b.MinPoint.Z } } : null;
    /// <summary>
    /// Polylines report their own Closed flag, and other curves the Curve property.
    /// </summary>
    static bool Closed(Curve curve) => curve is Polyline polyline ? polyline.Closed : curve.Closed;

    public static object Read(GeometryAnalysisValidation.Args args, DocumentState state, Transaction transaction, ObjectId modelId, string instance, CancellationToken cancellation)
    {
        // The ToArray resolves every target eagerly. An unresolvable handle, a point cloud or a
        // degenerate entity therefore aborts the request before anything is measured.
        var targets = args.Handles!.Select(handle =>
        {
            cancellation.ThrowIfCancellationRequested();
            var (entity, summary) = CadReadTarget.Resolve(handle, state, transaction, modelId, instance);
            if (entity is PointCloud) throw new DomainException("SPECIALIZED_READER_REQUIRED", "Use analyze_point_cloud to measure point clouds.", false, new { summary });
            var segments = args.IncludeDistances ? Segments(entity, summary) : null;
            return new Target(entity, summary, entity.Bounds, segments is { Count: > 0 } ? segments : null);
        }).ToArray();
        var items = targets.Select(Measure).ToArray();
        var distances = new List<Gap>();
        // The i < j loops visit each unordered pair once, so 4 handles give 6 gaps.
        if (args.IncludeDistances)
            for (int i = 0; i < targets.Length; i++)
                for (int j = i + 1; j < targets.Length; j++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    distances.Add(Distance(targets[i], targets[j]));
                }
        // Entities without bounds add nothing to the union. Extents are null when no entity has
        // bounds.
        var boxes = targets.Where(t => t.Extents is not null).Select(t => t.Extents!.Value).ToArray();
        return CadReadTarget.WithinBudget(new
        {
            items,
            distances = args.IncludeDistances ? distances : null,
            total_length = items.Sum(item => item.length ?? 0),
            total_area = items.Sum(item => item.area ?? 0),
            extents = boxes.Length > 0 ? Box(boxes.Aggregate((a, b) => a.Add(b))) : null,
        }, "request fewer handles.");
    }

    /// <summary>Lengths of curves; areas of circles, closed ellipses and polylines, and hatches; the position of point-like entities.</summary>
    static Measurement Measure(Target target)
    {
        try
        {
            var entity = target.Entity;
            var curve = entity as Curve;
            // A closed ellipse's area is π·a·b; radii 2 and 1 give 2π ≈ 6.283.
            double? area = entity switch
            {
                Circle circle => circle.Area,
                Ellipse { Closed: true } ellipse => Math.PI * ellipse.MajorRadius * ellipse.MinorRadius,
                Polyline { Closed: true } polyline => polyline.Area,
                Hatch hatch => hatch.Area,
                _ => null,
            };
            double[]? position = entity switch
            {
                DBPoint point => P(point.Position), BlockReference reference => P(reference.Position),
                DBText text => P(text.Position), MText mtext => P(mtext.Location), _ => null,
            };
            // closed, length, start and end are null for non-curves. start and end are filled only
            // for open curves.
            var open = curve is not null && !Closed(curve);
            return new Measurement(target.Summary, Box(target.Extents), curve?.Length, area, curve is null ? null : !open,
                open ? P(curve!.StartPoint) : null, open ? P(curve!.EndPoint) : null, position);
        }
        catch (Teigha.Runtime.Exception error)
        {
            throw new DomainException("DEGENERATE_GEOMETRY", "The entity's geometry cannot be measured.", false, new { summary = target.Summary, api_status = error.ErrorStatus.ToString() });
        }
    }

    static List<(Point3d a, Point3d b)>? Segments(Entity entity, EntitySummary summary)
    {
        try
        {
            // A point becomes a zero-length segment so that it can be compared with curves.
            // Hatches are chorded loop by loop. Any other non-curve yields null and is measured by
            // extents.
            return entity switch
            {
                DBPoint point => [(point.Position, point.Position)],
                Hatch hatch => Enumerable.Range(0, hatch.NumberOfLoops).SelectMany(i => hatch.GetLoopAt(i).Curves).SelectMany(Chords).ToList(),
                Curve curve => Chords(curve).ToList(),
                _ => null,
            };
        }
        catch (Teigha.Runtime.Exception error)
        {
            throw new DomainException("DEGENERATE_GEOMETRY", "The entity's geometry cannot be measured.", false, new { summary, api_status = error.ErrorStatus.ToString() });
        }
    }

    static IEnumerable<(Point3d, Point3d)> Chords(Curve curve)
    {
        // A line is one exact segment, and a one-vertex polyline a degenerate one.
        if (curve is Line line) { yield return (line.StartPoint, line.EndPoint); yield break; }
        if (curve is Polyline { NumberOfVertices: 1 } single) { yield return (single.GetPoint3dAt(0), single.GetPoint3dAt(0)); yield break; }
        // A polyline gets one span per segment index below EndParam: 64 chords for arc segments
        // and 1 for straight ones. A closed 4-vertex polyline has EndParam 4, giving 4 spans. Any
        // other curve gets 256 chords over its whole parameter range.
        var spans = curve is Polyline polyline
            ? Enumerable.Range(0, (int)polyline.EndParam).Select(i => (from: (double)i, to: i + 1.0, steps: polyline.GetSegmentType(i) == SegmentType.Arc ? 64 : 1))
            : [(curve.StartParam, curve.EndParam, 256)];
        foreach (var (from, to, steps) in spans)
        {
            var previous = curve.PointAt(from);
            for (int k = 1; k <= steps; k++) { var next = curve.PointAt(from + (to - from) * k / steps); yield return (previous, next); previous = next; }
        }
    }

    /// <summary>
    /// Segments are grouped in runs of 16 with their boxes; runs are compared nearest box first and
    /// skipped once their box gap is no less than the best distance found, so the result is the exact
    /// minimum over all segment pairs.
    /// </summary>
    static Gap Distance(Target a, Target b)
    {
        string from = a.Summary.@ref.handle, to = b.Summary.@ref.handle;
        if (a.Segments is { } first && b.Segments is { } second)
        {
            var best = (distance: double.MaxValue, a: Point3d.Origin, b: Point3d.Origin);
            // Each list is cut into ceil(count/16) runs, so 40 segments give 3 runs of 16, 16 and
            // 8. Run pairs are sorted by the gap between their boxes.
            var runs = from i in Enumerable.Range(0, (first.Count + 15) / 16)
                       from j in Enumerable.Range(0, (second.Count + 15) / 16)
                       let gap = BoxGap(Run(first, i), Run(second, j))
                       orderby gap
                       select (i, j, gap);
            foreach (var (i, j, gap) in runs)
            {
                // A box gap never exceeds the distance between any segments inside the two boxes.
                // Since runs arrive in ascending gap order, none after this one can beat the best
                // distance.
                if (gap >= best.distance) break;
                foreach (var s in first.Skip(i * 16).Take(16)) foreach (var t in second.Skip(j * 16).Take(16))
                    if (Closest(s, t) is var c && c.distance < best.distance) best = c;
            }
            return new Gap(from, to, best.distance, "geometry", [P(best.a), P(best.b)]);
        }
        // Falls back to the gap between extents when either side has no segments, and to
        // "unavailable" when extents are missing too.
        if (a.Extents is { } x && b.Extents is { } y) return new Gap(from, to, BoxGap(x, y), "extents", null);
        return new Gap(from, to, null, "unavailable", null);
    }

    /// <summary>
    /// A run's box spans its segments' endpoints, which encloses the straight segments themselves.
    /// </summary>
    static Extents3d Run(List<(Point3d a, Point3d b)> segments, int index) => Extents3d.Of(segments.Skip(index * 16).Take(16).SelectMany(s => new[] { s.a, s.b }));

    static double BoxGap(Extents3d x, Extents3d y)
    {
        // Per-axis separation is zero when the intervals overlap. For [0,2] and [5,6] it is max(0,
        // max(0−6, 5−2)) = 3.
        static double Axis(double minA, double maxA, double minB, double maxB) => Math.Max(0, Math.Max(minA - maxB, minB - maxA));
        var dx = Axis(x.MinPoint.X, x.MaxPoint.X, y.MinPoint.X, y.MaxPoint.X);
        var dy = Axis(x.MinPoint.Y, x.MaxPoint.Y, y.MinPoint.Y, y.MaxPoint.Y);
        var dz = Axis(x.MinPoint.Z, x.MaxPoint.Z, y.MinPoint.Z, y.MaxPoint.Z);
        // For dx 3, dy 4 and dz 0 the gap is 5.
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>The closest points of two segments (clamped least squares on both parameters).</summary>
    static (double distance, Point3d a, Point3d b) Closest((Point3d p, Point3d q) first, (Point3d p, Point3d q) second)
    {
        Vector3d d1 = first.q - first.p, d2 = second.q - second.p, r = first.p - second.p;
        double a = d1.DotProduct(d1), e = d2.DotProduct(d2), f = d2.DotProduct(r), s, t;
        // Squared lengths at or below 1e-24 treat a segment as a point. When both segments are
        // points, the distance is simply the distance between their start points.
        if (a <= 1e-24 && e <= 1e-24) { s = 0; t = 0; }
        else if (a <= 1e-24) { s = 0; t = Math.Clamp(f / e, 0, 1); }
        else
        {
            double c = d1.DotProduct(r);
            if (e <= 1e-24) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
            else
            {
                // The denominator is zero for parallel segments. s then starts at 0 and t follows
                // from it.
                double b = d1.DotProduct(d2), denominator = a * e - b * b;
                s = denominator > 0 ? Math.Clamp((b * f - c * e) / denominator, 0, 1) : 0;
                t = (b * s + f) / e;
                // When t falls outside [0,1], it is clamped and s is recomputed for that end of
                // the second segment.
                if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
                else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
            }
        }
        Point3d pa = first.p + d1 * s, pb = second.p + d2 * t;
        return (pa.DistanceTo(pb), pa, pb);
    }
}
