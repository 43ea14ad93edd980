/*
 * Starts a Bridge and checks analyze_geometry and the point-cloud reads against a temporary points
 * file. Each test that needs a cloud writes a 10 by 10 grid to that file and attaches it. It then
 * compares counts, extents and measurements, which follow from the grid's own numbers. Each test
 * also sends one argument that validation refuses, and the last test edits and then deletes the
 * file to break the cloud's source.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>analyze_geometry and the point-cloud reads of the started bridge, each with the argument its validation refuses.</summary>
public sealed class PointCloudReadTests : IDisposable
{
    readonly Bridge _bridge = new();
    readonly string _points = Path.GetTempFileName();
    /// <summary>
    /// The bridge is released before the temporary points file is removed.
    /// </summary>
    public void Dispose() { _bridge.Dispose(); File.Delete(_points); }

    /// <summary>
    /// Turns a JSON coordinate array into a double array, so points can be compared as sequences.
    /// </summary>
    static double[] Xyz(JsonElement point) => point.EnumerateArray().Select(v => v.GetDouble()).ToArray();

    /// <summary>The user's attach command on a 10 x 10 grid of points on the plane z = x / 2.</summary>
    string Cloud()
    {
        // Point i lies at x = i % 10, y = i / 10, z = x / 2. For example, i = 44 gives (4, 4, 2).
        File.WriteAllLines(_points, Enumerable.Range(0, 100).Select(i => $"{i % 10} {i / 10} {i % 10 * 0.5}"));
        return PointCloud.Attach(_bridge.Drawing.Database, _points).Handle.ToString();
    }

    [Fact]
    public void AnalyzeGeometryMeasuresEntitiesAndTheirDistances()
    {
        var line = _bridge.Drawing.Line().Handle.ToString();
        var circle = _bridge.Drawing.Append(new Circle(new Point3d(30, 0, 0), Vector3d.ZAxis, 5))[0].Handle.ToString();
        var box = _bridge.Create(new { type = "solid", kind = "box", center = new { x = 0.0, y = 20.0, z = 5.0 }, size = new { x = 4.0, y = 4.0, z = 10.0 } })[0];
        // The fourth handle is the line's handle in lower case. The read returns 3 items, so the
        // handle is matched without regard to case, and the repeat is dropped.
        var read = _bridge.Data("analyze_geometry", new { handles = new[] { line, circle, box, line.ToLowerInvariant() } });
        Assert.Equal(3, read.GetProperty("items").GetArrayLength());
        // The line contributes length 10 and the radius-5 circle contributes 2π·5 = 10π. Only the
        // circle contributes area: π·25.
        Assert.Equal(10 + Math.PI * 10, read.GetProperty("total_length").GetDouble(), 9);
        Assert.Equal(Math.PI * 25, read.GetProperty("total_area").GetDouble(), 9);
        // The box spans x -2 to 2, y 18 to 22 and z 0 to 10. The circle spans x 25 to 35 and y -5
        // to 5. Together they give min (-2, -5, 0) and max (35, 22, 10).
        Assert.Equal([-2.0, -5, 0, 35, 22, 10], Xyz(read.GetProperty("extents").GetProperty("min")).Concat(Xyz(read.GetProperty("extents").GetProperty("max"))));
        // Each distance entry is keyed by its to handle followed by its from handle.
        var distances = read.GetProperty("distances").EnumerateArray().ToDictionary(d => d.GetProperty("to").GetString() + d.GetProperty("from").GetString());
        // The circle's near edge at x = 25 lies 15 past the line's end at x = 10, which is
        // measured on the geometry itself.
        Assert.Equal((15.0, "geometry"), (distances[circle + line].GetProperty("distance").GetDouble(), distances[circle + line].GetProperty("method").GetString()));
        // The box's lowest y of 18 lies 18 from the line on y = 0, which is measured between
        // extents.
        Assert.Equal((18.0, "extents"), (distances[box + line].GetProperty("distance").GetDouble(), distances[box + line].GetProperty("method").GetString()));

        var many = Enumerable.Range(0, 17).Select(_ => _bridge.Drawing.Line().Handle.ToString()).ToArray();
        // Seventeen handles are refused while distances are on, but the same list is accepted with
        // distances off.
        Assert.Equal("INVALID_ARGUMENT", _bridge.Error("analyze_geometry", new { handles = many }));
        var apart = _bridge.Data("analyze_geometry", new { handles = many, include_distances = false });
        Assert.Equal(17, apart.GetProperty("items").GetArrayLength());
        Assert.Equal(JsonValueKind.Null, apart.GetProperty("distances").ValueKind);
    }

    [Fact]
    public void InspectPointCloudDescribesTheAttachedCloud()
    {
        var cloud = Cloud();
        var objects = _bridge.Data("inspect_objects", new { handles = new[] { _bridge.Drawing.Line().Handle.ToString(), cloud } }).GetProperty("items");
        // The generic read flags the cloud's own item with an error code instead of failing the
        // whole request.
        Assert.Equal("SPECIALIZED_READER_REQUIRED", objects[1].GetProperty("error").GetProperty("code").GetString());

        var item = _bridge.Data("inspect_point_cloud", new { handles = new[] { cloud } }).GetProperty("items")[0];
        Assert.Equal(Path.GetFullPath(_points), item.GetProperty("source").GetProperty("path").GetString());
        Assert.Equal(100, item.GetProperty("point_count").GetInt32());
        Assert.Equal([9.0, 9, 4.5], Xyz(item.GetProperty("extents").GetProperty("max")));
        var features = item.GetProperty("features");
        Assert.Equal("planar", features.GetProperty("shape").GetString());
        Assert.Equal([4.5, 4.5, 2.25], Xyz(features.GetProperty("centroid")));
        var normal = Xyz(features.GetProperty("best_fit_plane").GetProperty("normal"));
        // The plane z = x/2 has unit normal ±(1, 0, -2)/√5. Then |2·nz − nx|/√5 = |−4 − 1|/5 = 1.
        Assert.Equal(1, Math.Abs(normal[2] * 2 - normal[0]) / Math.Sqrt(5), 9);
        Assert.Equal(JsonValueKind.Null, _bridge.Data("inspect_point_cloud", new { handles = new[] { cloud }, include_features = false }).GetProperty("items")[0].GetProperty("features").ValueKind);

        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("inspect_point_cloud", new { handles = new[] { _bridge.Drawing.Line().Handle.ToString() } }));
        Assert.Equal("INVALID_ARGUMENT", _bridge.Error("inspect_point_cloud", new { handles = Enumerable.Repeat(cloud, 17) }));
    }

    [Fact]
    public void AnalyzePointCloudPagesCropsSectionsAndMeasures()
    {
        var cloud = Cloud();
        var read = _bridge.Data("analyze_point_cloud", new
        {
            handle = cloud, start_index = 10, max_points = 3,
            bounds = new { min = new[] { 0.0, 0, 0 }, max = new[] { 4.0, 9, 9 } },
            section_plane = new { origin = new[] { 0.0, 5, 0 }, normal = new[] { 0.0, 1, 0 }, thickness = 0.5 },
            nearest_to = new[] { new[] { 3.2, 4.1, 10 } }
        });
        // The bounds keep x from 0 to 4 across all ten rows, which is 5 × 10 = 50 points.
        Assert.Equal(50, read.GetProperty("selected_count").GetInt32());
        var points = read.GetProperty("points");
        // Paging starts at selected index 10 and takes 3 points, so the next page starts at 13.
        // Rows hold 5 kept points each, so indices 10 to 12 are x 0 to 2 on y = 2.
        Assert.Equal(13, points.GetProperty("next_start_index").GetInt32());
        Assert.Equal([[0.0, 2, 0], [1, 2, 0.5], [2, 2, 1]], points.GetProperty("items").EnumerateArray().Select(Xyz));
        // The section at y = 5 with thickness 0.5 holds just the 5 kept points of that row.
        Assert.Equal(5, read.GetProperty("section").GetProperty("point_count").GetInt32());
        var measurements = read.GetProperty("measurements");
        // Over the 50 kept points, the mean x is 2, the mean y is 4.5, and z = x/2 gives a mean of
        // 1.
        Assert.Equal([2.0, 4.5, 1], Xyz(measurements.GetProperty("centroid")));
        var nearest = measurements.GetProperty("nearest")[0];
        // Index 44 is the point's place in the cloud, (4, 4, 2). Its distance to (3.2, 4.1, 10) is
        // √(0.8² + 0.1² + 8²).
        Assert.Equal(44, nearest.GetProperty("index").GetInt32());
        Assert.Equal(Math.Sqrt(0.64 + 0.01 + 64), nearest.GetProperty("distance").GetDouble(), 9);
        // The read scope verified the point source after the transaction and attached its status.
        var status = read.GetProperty("point_source_status");
        Assert.Equal(cloud, status.GetProperty("verified")[0].GetProperty("cloud").GetProperty("handle").GetString());

        // A zero section normal defines no plane and is refused.
        Assert.Equal("INVALID_ARGUMENT", _bridge.Error("analyze_point_cloud", new { handle = cloud, section_plane = new { origin = new[] { 0.0, 5, 0 }, normal = new[] { 0.0, 0, 0 }, thickness = 0.5 } }));
        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("analyze_point_cloud", new { handle = _bridge.Drawing.Line().Handle.ToString() }));

        // The scope checks the points file after the transaction: an edited or missing file fails the read.
        File.AppendAllText(_points, "20 20 20\n");
        var changed = _bridge.Send("analyze_point_cloud", new { handle = cloud }).GetProperty("error");
        Assert.Equal("POINT_SOURCE_CHANGED", changed.GetProperty("code").GetString());
        Assert.Equal("source_file_differs", changed.GetProperty("details").GetProperty("cause").GetProperty("reason").GetString());
        File.Delete(_points);
        Assert.Equal("POINT_SOURCE_UNAVAILABLE", _bridge.Error("analyze_point_cloud", new { handle = cloud }));
    }
}
