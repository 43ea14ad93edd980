using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// inspect_point_cloud: for each requested cloud its metadata (source file and its state on disk,
/// point count, digest, extents, display properties) and, on request, its shape features computed
/// from the points' covariance: centroid, principal axes, best-fit plane and dimensionality.
/// </summary>
internal static class PointCloudReader
{
    static double[] P(Point3d p) => [p.X, p.Y, p.Z];
    static double[] V(Vector3d v) => [v.X, v.Y, v.Z];

    public static object Read(PointCloudInspectValidation.Args args, DocumentState state, Transaction transaction, ObjectId modelId, string instance, CancellationToken cancellation)
    {
        var items = args.Handles!.Select(handle =>
        {
            cancellation.ThrowIfCancellationRequested();
            var (entity, summary) = CadReadTarget.Resolve(handle, state, transaction, modelId, instance);
            if (entity is not PointCloud cloud) throw new DomainException("OUT_OF_SCOPE", "The handle does not identify a point cloud.", false, new { summary });
            var points = cloud.Points;
            var file = new FileInfo(cloud.SourceFileName);
            return new
            {
                summary,
                properties = EntityAdapter.StoredProperties(cloud),
                source = new { path = cloud.SourceFileName, exists = file.Exists, size_bytes = file.Exists ? file.Length : (long?)null, modified_utc = file.Exists ? file.LastWriteTimeUtc.ToString("O") : null },
                point_count = points.Count,
                points_digest = PointCloudSource.Digest(points),
                extents = cloud.Bounds is { } box ? new { min = P(box.MinPoint), max = P(box.MaxPoint), size = V(box.MaxPoint - box.MinPoint) } : null,
                features = args.IncludeFeatures && points.Count > 0 ? Features(points, cancellation) : null,
            };
        }).ToArray();
        return CadReadTarget.WithinBudget(new { items }, "request fewer handles.");
    }

    /// <summary>
    /// Principal axes are the eigenvectors of the covariance, largest spread first, with the standard
    /// deviation along each; the plane's normal is the last axis. Linearity, planarity and
    /// scattering ((s1-s2)/s1, (s2-s3)/s1, s3/s1) add up to 1, and the largest names the shape.
    /// </summary>
    static object Features(IReadOnlyList<Point3d> points, CancellationToken cancellation)
    {
        double n = points.Count, x = 0, y = 0, z = 0;
        foreach (var p in points) { x += p.X; y += p.Y; z += p.Z; }
        var centroid = new Point3d(x / n, y / n, z / n);
        var covariance = new double[3, 3];
        for (int i = 0; i < points.Count; i++)
        {
            if ((i & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            var d = points[i] - centroid; double[] v = [d.X, d.Y, d.Z];
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) covariance[r, c] += v[r] * v[c] / n;
        }
        var (variances, axes) = Eigen(covariance);
        var spread = variances.Select(Math.Sqrt).ToArray();
        var normal = axes[2];
        var maxDeviation = points.Max(p => Math.Abs((p - centroid).DotProduct(normal)));
        double[] dimensionality = spread[0] > 0 ? [(spread[0] - spread[1]) / spread[0], (spread[1] - spread[2]) / spread[0], spread[2] / spread[0]] : [0, 0, 0];
        return new
        {
            centroid = P(centroid),
            principal_axes = axes.Select((axis, i) => new { direction = V(axis), standard_deviation = spread[i] }).ToArray(),
            best_fit_plane = new { origin = P(centroid), normal = V(normal), rms_deviation = spread[2], max_deviation = maxDeviation },
            linearity = dimensionality[0], planarity = dimensionality[1], scattering = dimensionality[2],
            shape = spread[0] == 0 ? "point" : new[] { "linear", "planar", "volumetric" }[Array.IndexOf(dimensionality, dimensionality.Max())],
        };
    }

    /// <summary>Cyclic Jacobi rotations of a symmetric 3x3 matrix: eigenvalues in descending order and unit eigenvectors, each with its largest component positive.</summary>
    static (double[] values, Vector3d[] vectors) Eigen(double[,] a)
    {
        var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        for (int sweep = 0; sweep < 50 && Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) > 1e-15 * (Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2])); sweep++)
            foreach (var (p, q) in new[] { (0, 1), (0, 2), (1, 2) })
            {
                if (a[p, q] == 0) continue;
                double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                double t = (theta >= 0 ? 1 : -1) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1)), c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                for (int k = 0; k < 3; k++) { double kp = a[k, p], kq = a[k, q]; a[k, p] = c * kp - s * kq; a[k, q] = s * kp + c * kq; }
                for (int k = 0; k < 3; k++) { double pk = a[p, k], qk = a[q, k]; a[p, k] = c * pk - s * qk; a[q, k] = s * pk + c * qk; }
                for (int k = 0; k < 3; k++) { double kp = v[k, p], kq = v[k, q]; v[k, p] = c * kp - s * kq; v[k, q] = s * kp + c * kq; }
            }
        var order = new[] { 0, 1, 2 }.OrderByDescending(i => a[i, i]).ToArray();
        return (order.Select(i => Math.Max(0, a[i, i])).ToArray(), order.Select(i =>
        {
            var axis = new Vector3d(v[0, i], v[1, i], v[2, i]).GetNormal();
            var largest = new[] { axis.X, axis.Y, axis.Z }.MaxBy(Math.Abs);
            return largest < 0 ? -axis : axis;
        }).ToArray());
    }
}
