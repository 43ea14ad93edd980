/*
 * Reads a point cloud's points, keeps the stored indices that fall inside an optional axis-aligned
 * box, and builds every output from that one index list: the returned page, the section slab hits
 * and the measurements. Read resolves and type-checks the entity and records the digest with the
 * read scope before selecting anything. It then passes the selected indices to Section and
 * Measurements, and the whole response goes through a size budget whose failure asks for a smaller
 * max_points.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// analyze_point_cloud: reads one cloud's points, optionally cropped to a box, and returns a page
/// of them, the points of a section slab in the slab's plane coordinates, and measurements over the
/// selected points (extents, centroid, nearest points to query points). Indices count the cloud's
/// points in their stored order. The cloud read is reported to the open PointCloudReadScope,
/// which verifies it against the entity and its source file after the transaction.
/// </summary>
internal static class PointCloudAnalysisReader
{
    static double[] P(Point3d p) => [p.X, p.Y, p.Z];
    static double[] V(Vector3d v) => [v.X, v.Y, v.Z];

    public static object Read(PointCloudAnalysisValidation.Args args, DocumentState state, Transaction transaction, ObjectId modelId, string instance, CancellationToken cancellation)
    {
        var (entity, summary) = CadReadTarget.Resolve(args.Handle!, state, transaction, modelId, instance);
        if (entity is not PointCloud cloud) throw new DomainException("OUT_OF_SCOPE", "The handle does not identify a point cloud.", false, new { summary });
        var points = cloud.Points;
        var digest = PointCloudSource.Digest(points);
        // Recording happens before selection, so the digest covers the whole cloud, not the
        // cropped or paged points.
        PointCloudReadScope.RecordSource(state, cloud, digest);
        var selected = new List<int>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            // Cancellation is checked once every 4096 points, when the low twelve bits of i are
            // zero.
            if ((i & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            // Box bounds are inclusive on every axis, so a point lying on a face is kept. With no
            // box, every index is selected, in stored order.
            if (args.Bounds is not { } box || Enumerable.Range(0, 3).All(k => Coordinate(points[i], k) >= box.Min![k] && Coordinate(points[i], k) <= box.Max![k])) selected.Add(i);
        }
        // A start_index equal to the selected count is allowed and gives an empty, complete page;
        // only a larger one throws.
        if (args.StartIndex > selected.Count) throw new DomainException("INVALID_ARGUMENT", "start_index is past the selected points.", false, new { selected_count = selected.Count });
        var page = selected.Skip(args.StartIndex).Take(args.MaxPoints).Select(i => P(points[i])).ToArray();
        // Example: with 10 selected, start 4 and max 3, the page holds 3 points and next is 7, so
        // the page is not complete. With start 8, the page holds 2, next is 10, complete is true
        // and next_start_index is null.
        var next = args.StartIndex + page.Length;
        // Measurements are skipped when nothing is selected, because the centroid divides by the
        // selected count.
        return CadReadTarget.WithinBudget(new
        {
            cloud = summary,
            source_file = cloud.SourceFileName,
            point_count = points.Count,
            points_digest = digest,
            selected_count = selected.Count,
            points = new { start_index = args.StartIndex, returned_count = page.Length, complete = next >= selected.Count, next_start_index = next < selected.Count ? next : (int?)null, items = page },
            section = args.SectionPlane is { } slab ? Section(slab, points, selected, args.MaxPoints, cancellation) : null,
            measurements = selected.Count > 0 ? Measurements(args.NearestTo, points, selected, cancellation) : null,
        }, "request a smaller max_points.");
    }

    static double Coordinate(Point3d p, int axis) => axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;

    /// <summary>The selected points within half the thickness of the plane, as [u, v, offset] in the plane's coordinate system.</summary>
    static object Section(PointCloudAnalysisValidation.Slab slab, IReadOnlyList<Point3d> points, List<int> selected, int maxPoints, CancellationToken cancellation)
    {
        // Only the origin and normal come from the slab; the u and v axes come from the plane's
        // own coordinate system.
        var plane = new Plane(new Point3d(slab.Origin!), new Vector3d(slab.Normal![0], slab.Normal[1], slab.Normal[2]));
        var axes = plane.GetCoordinateSystem();
        var hits = new List<double[]>();
        foreach (var i in selected)
        {
            // While hits is empty its count is 0, so cancellation is checked on every point until
            // the first hit.
            if ((hits.Count & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            var offset = plane.SignedDistanceTo(points[i]);
            // The slab is inclusive: with thickness 2, an offset of exactly ±1 is kept and 1.0001
            // is dropped.
            if (Math.Abs(offset) > slab.Thickness / 2) continue;
            var d = points[i] - plane.PointOnPlane;
            hits.Add([d.DotProduct(axes.Xaxis), d.DotProduct(axes.Yaxis), offset]);
        }
        // point_count and extents_2d cover every hit, while items is capped at maxPoints; complete
        // reports whether any hits were cut off.
        return new
        {
            origin = P(plane.PointOnPlane), normal = V(plane.Normal), x_axis = V(axes.Xaxis), y_axis = V(axes.Yaxis), thickness = slab.Thickness,
            point_count = hits.Count, returned_count = Math.Min(hits.Count, maxPoints), complete = hits.Count <= maxPoints,
            extents_2d = hits.Count > 0 ? new { min = new[] { hits.Min(h => h[0]), hits.Min(h => h[1]) }, max = new[] { hits.Max(h => h[0]), hits.Max(h => h[1]) } } : null,
            items = hits.Take(maxPoints).ToArray(),
        };
    }

    static object Measurements(double[][]? queries, IReadOnlyList<Point3d> points, List<int> selected, CancellationToken cancellation)
    {
        // Extents and centroid cover all selected points, not just the returned page.
        var box = Extents3d.Of(selected.Select(i => points[i]));
        double x = 0, y = 0, z = 0;
        foreach (var i in selected) { x += points[i].X; y += points[i].Y; z += points[i].Z; }
        var nearest = (queries ?? []).Select(query =>
        {
            cancellation.ThrowIfCancellationRequested();
            var q = new Point3d(query);
            // MinBy keeps the first minimum, and selected is ascending, so a distance tie goes to
            // the lowest stored index.
            var best = selected.MinBy(i => points[i].DistanceTo(q));
            return new { query, index = best, point = P(points[best]), distance = points[best].DistanceTo(q) };
        }).ToArray();
        return new
        {
            extents = new { min = P(box.MinPoint), max = P(box.MaxPoint), size = V(box.MaxPoint - box.MinPoint) },
            centroid = new[] { x / selected.Count, y / selected.Count, z / selected.Count },
            nearest,
        };
    }
}
