/*
 * Runs create_entities, and several refusals of the write operations, through a Bridge, then reads
 * each result back. Every fact first builds entities with Create, or with Write when it needs the
 * whole response. It then checks values read back with inspect_objects, which Read and Geometry
 * wrap, against figures worked from the inputs. The refusal checks read only error.code from the
 * response. xUnit makes a new instance for each fact, so each fact runs on its own drawing and
 * plug-in, and Dispose ends both.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>create_entities through the start: every kind reads back with what was asked, and Preflight's refusals.</summary>
public sealed class CreateTests : IDisposable
{
    /// <summary>
    /// One Bridge per test instance: its constructor opens a drawing and starts the plug-in, and
    /// Dispose terminates the plug-in and disposes the drawing.
    /// </summary>
    readonly Bridge _bridge = new();
    public void Dispose() => _bridge.Dispose();

    /// <summary>
    /// Two-coordinate points are sent without a z member; the spline assertion below expects such a
    /// point back with z 0.
    /// </summary>
    static object P(double x, double y) => new { x, y };
    static object P(double x, double y, double z) => new { x, y, z };
    /// <summary>
    /// Reads a single handle; Data asserts success, so an unknown handle fails the test here rather
    /// than at a later property lookup.
    /// </summary>
    JsonElement Read(string handle) => _bridge.Data("inspect_objects", new { handles = new[] { handle } }).GetProperty("items")[0].GetProperty("entity");
    JsonElement Geometry(string handle) => Read(handle).GetProperty("geometry");
    /// <summary>
    /// Rounds each coordinate to six decimals so whole arrays can be compared exactly, for example
    /// 5.9999999999 from a plane transform compares equal to 6.
    /// </summary>
    static double[] Xyz(JsonElement point) => point.EnumerateArray().Select(v => Math.Round(v.GetDouble(), 6)).ToArray();

    [Fact]
    public void CurvesAndPointsReadBackAsAsked()
    {
        // Local (1, 1) maps to origin + 1·x_axis + 1·y_axis = (0,0,5) + (0,1,0) + (0,0,1) =
        // (0,1,6), and the normal x_axis × y_axis = (0,1,0) × (0,0,1) = (1,0,0).
        var workplane = new { origin = P(0, 0, 5), x_axis = P(0, 1, 0), y_axis = P(0, 0, 1) };
        // The assertions index h by request position, so they rely on created coming back in
        // request order; h[8] and h[9] are created but not checked.
        var h = _bridge.Create(
            new { type = "line", start = P(0, 0), end = P(3, 4) },
            new { type = "circle", center = P(1, 1), radius = 2, workplane },
            new { type = "arc", center = P(0, 0), radius = 1, start_angle = Math.PI / 2, sweep_angle = Math.PI },
            new { type = "polyline", vertices = new object[] { new { point = P(0, 0) }, new { point = P(10, 0), bulge = 1 }, new { point = P(10, 10) } }, closed = true },
            new { type = "ellipse", center = P(0, 0), major_axis = P(4, 0), radius_ratio = 0.5 },
            new { type = "spline", degree = 1, control_points = new[] { P(0, 0), P(1, 1) }, knots = new[] { 0.0, 0, 1, 1 } },
            new { type = "point", position = P(1, 2, 3) },
            new { type = "construction_curve", kind = "ray", base_point = P(0, 0), direction = P(0, 2) },
            new { type = "smooth_polyline", points = new[] { P(0, 0), P(5, 5), P(10, 0) } },
            new { type = "fit_spline", fit_points = new[] { P(0, 0), P(5, 5), P(10, 0) } },
            new { type = "spatial_fit_spline", fit_points = new[] { P(0, 0, 0), P(5, 5, 5), P(10, 0, 0) } },
            new { type = "periodic_fit_spline", fit_points = new[] { P(0, 0), P(5, 5), P(10, 0) } },
            new { type = "polyline3d", vertices = new[] { P(0, 0, 0), P(1, 0, 1), P(1, 1, 2) } },
            new { type = "helix", base_center = P(0, 0, 0), base_radius = 2, height = 10, turns = 3 });

        // From (0,0) to (3,4) is a 3-4-5 triangle's hypotenuse, so the length is 5; the third
        // argument is the number of decimals compared.
        Assert.Equal(5, Geometry(h[0]).GetProperty("length").GetDouble(), 9);
        // The circle lies on its workplane: local (1, 1) is WCS (0, 1, 6), its normal the plane's.
        Assert.Equal([0, 1, 6], Xyz(Geometry(h[1]).GetProperty("center")));
        Assert.Equal([1, 0, 0], Xyz(Geometry(h[1]).GetProperty("normal")));
        // Start angle π/2 plus a sweep of π ends at 3π/2 on the unit circle, the point (0,-1).
        Assert.Equal([0, -1, 0], Xyz(Geometry(h[2]).GetProperty("end")));
        // The bulge belongs to the second vertex, (10,0), and a bulge of 1 makes that segment a
        // half circle.
        Assert.Equal(1, Geometry(h[3]).GetProperty("vertices")[1].GetProperty("bulge").GetDouble());
        Assert.Equal(0.5, Geometry(h[4]).GetProperty("radius_ratio").GetDouble());
        // The second control point was sent as (1,1) with no z and reads back as (1,1,0).
        Assert.Equal([1, 1, 0], Xyz(Geometry(h[5]).GetProperty("control_points")[1]));
        Assert.Equal([1, 2, 3], Xyz(Geometry(h[6]).GetProperty("position")));
        // The ray was given direction (0,2) and reads back as the unit vector (0,1,0).
        Assert.Equal([0, 1, 0], Xyz(Geometry(h[7]).GetProperty("direction")));
        // h[10] is the spatial fit spline; all three of its 3D fit points are kept.
        Assert.Equal(3, Geometry(h[10]).GetProperty("fit_points").GetArrayLength());
        // The periodic fit spline reports itself as periodic.
        Assert.True(Geometry(h[11]).GetProperty("periodic").GetBoolean());
        Assert.Equal([1, 1, 2], Xyz(Geometry(h[12]).GetProperty("vertices")[2]));
        Assert.Equal(3, Geometry(h[13]).GetProperty("turns").GetDouble());
    }

    [Fact]
    public void SmoothPolylineReportsItsFit()
    {
        // Write is used instead of Create because the reports array with the fit data is needed,
        // not only the handles.
        var result = _bridge.Write("create_entities", new { entities = new[] { new { type = "smooth_polyline", points = new[] { P(0, 0), P(5, 5), P(10, 0), P(15, 5) } } } });
        var fit = result.GetProperty("data").GetProperty("reports")[0];
        Assert.True(fit.GetProperty("passes_through_points").GetBoolean());
        // Four input points give four vertices.
        Assert.Equal(4, fit.GetProperty("vertex_count").GetInt32());
        // Two coincident points are refused as INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", _bridge.Write("create_entities", new { entities = new[] { new { type = "smooth_polyline", points = new[] { P(0, 0), P(0, 0) } } } }).GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void TextAndAnnotationsReadBackAsAsked()
    {
        // The associative hatch needs an existing boundary and block_mleader a block named Tag, so
        // both go straight into the database before the bridge call.
        var db = _bridge.Drawing.Database;
        var sources = _bridge.Drawing.Append(new Circle(new Teigha.Geometry.Point3d(50, 0, 0), Teigha.Geometry.Vector3d.ZAxis, 5));
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var tag = new BlockTableRecord { Name = "Tag" };
            blocks.Add(tag);
            tag.AppendEntity(new Circle(Teigha.Geometry.Point3d.Origin, Teigha.Geometry.Vector3d.ZAxis, 1));
            tr.Commit();
        }
        var h = _bridge.Create(
            new { type = "text", text = "Plan", position = P(0, 0), height = 3.5 },
            new { type = "m_text", paragraphs = new[] { "First {line}", "Second" }, location = P(0, 10) },
            new { type = "dimension", kind = "rotated", first = P(0, 0), second = P(10, 0), dim_line_point = P(5, 5) },
            new { type = "dimension", kind = "radial", first = P(0, 0), second = P(3, 4), leader_length = 2 },
            new { type = "angular_dimension", center = P(0, 0), first = P(1, 0), second = P(0, 1), arc_point = P(1, 1) },
            new { type = "ordinate_dimension", axis = "y", point = P(4, 7), leader_end = P(6, 7) },
            new { type = "arc_length_dimension", center = P(0, 0), start = P(2, 0), end = P(0, 2), arc_point = P(2, 2) },
            new { type = "jogged_radius_dimension", center = P(0, 0), chord_point = P(0, 3), override_center = P(5, 5), jog_point = P(4, 4) },
            new { type = "tolerance", text = "{\\Fgdt;j}%%v0.1", position = P(0, 20, 0) },
            new { type = "mleader", text = "Note", points = new[] { P(0, 0), P(5, 5) } },
            new { type = "block_mleader", block_name = "Tag", points = new[] { P(0, 0), P(5, 5) }, block_position = P(7, 5) },
            new { type = "table", position = P(0, 50), rows = 2, columns = 2, cells = new[] { new[] { "a", "b" } } },
            new { type = "hatch", loops = new[] { new { vertices = new[] { P(0, 0), P(10, 0), P(10, 10), P(0, 10) } } } },
            new { type = "associative_hatch", boundaries = new[] { new[] { sources[0].Handle.ToString() } } },
            new { type = "wipeout", vertices = new[] { P(0, 0), P(4, 0), P(4, 3) } });

        Assert.Equal(3.5, Geometry(h[0]).GetProperty("height").GetDouble());
        // The paragraphs come back joined by a newline, with the braces in the first one
        // unchanged.
        Assert.Equal("First {line}\nSecond", Geometry(h[1]).GetProperty("text").GetString());
        // Rotated dimension from (0,0) to (10,0): 10.
        Assert.Equal(10, Geometry(h[2]).GetProperty("measurement").GetDouble(), 9);
        // Radial from (0,0) to (3,4): distance 5.
        Assert.Equal(5, Geometry(h[3]).GetProperty("measurement").GetDouble(), 9);
        // The angle between (1,0) and (0,1) about the origin is π/2.
        Assert.Equal(Math.PI / 2, Geometry(h[4]).GetProperty("measurement").GetDouble(), 9);
        // The ordinate on the y axis of (4,7) measures 7.
        Assert.Equal(7, Geometry(h[5]).GetProperty("measurement").GetDouble(), 9);
        // A quarter arc of radius 2 from (2,0) to (0,2) has length 2·π/2 = π.
        Assert.Equal(Math.PI, Geometry(h[6]).GetProperty("measurement").GetDouble(), 9);
        // The jogged radius is the distance from the center (0,0) to the chord point (0,3), which
        // is 3; the override and jog points do not change it.
        Assert.Equal(3, Geometry(h[7]).GetProperty("measurement").GetDouble(), 9);
        // The tolerance text, control codes included, comes back exactly as sent.
        Assert.Equal("{\\Fgdt;j}%%v0.1", Geometry(h[8]).GetProperty("text").GetString());
        // The leaders report their content kind: text for h[9], block for h[10].
        Assert.Equal("MTextContent", Geometry(h[9]).GetProperty("content").GetString());
        Assert.Equal("BlockContent", Geometry(h[10]).GetProperty("content").GetString());
        // The single loop is a 10 by 10 square, area 100.
        Assert.Equal(100, Geometry(h[12]).GetProperty("area").GetDouble(), 9);
        Assert.True(Geometry(h[13]).GetProperty("associative").GetBoolean());
        // The three wipeout vertices read back as a list one entry longer, so one is subtracted
        // before the comparison.
        Assert.Equal(3, Geometry(h[14]).GetProperty("vertices").GetArrayLength() - 1);
        // The table is checked only by its summary type.
        Assert.Equal("Table", Read(h[11]).GetProperty("summary").GetProperty("type").GetString());
    }

    [Fact]
    public void DimensionWithAssociationsFollowsItsSources()
    {
        var line = _bridge.Create(new { type = "line", start = P(0, 0), end = P(8, 0) })[0];
        var result = _bridge.Write("create_entities", new
        {
            entities = new[] { new { type = "dimension", kind = "aligned", first = P(0, 0), second = P(8, 0), dim_line_point = P(4, 3),
                associations = new[] { new { role = "xline1", handle = line, snap = "start" }, new { role = "xline2", handle = line, snap = "end" } } } },
        });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        // The dimension is created, but the response still carries a warning that starts with
        // NATIVE_DIMENSION_ASSOCIATION.
        Assert.Contains(result.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.StartsWith("NATIVE_DIMENSION_ASSOCIATION"));
        var dimension = result.GetProperty("data").GetProperty("created")[0].GetProperty("handle").GetString()!;
        // The measurement equals the associated line's length, 8.
        Assert.Equal(8, Geometry(dimension).GetProperty("measurement").GetDouble(), 9);
        // A binding to a point the source does not have is refused before anything is written.
        var wrong = _bridge.Write("create_entities", new { entities = new[] { new { type = "dimension", first = P(0, 0), second = P(8, 0), associations = new[] { new { role = "xline1", handle = line, snap = "center" } } } } });
        Assert.False(wrong.GetProperty("success").GetBoolean());
    }

    [Fact]
    public void SolidsAndCopiesReadBackAsAsked()
    {
        // h[0] spans -5..5 on every axis; h[1] is shifted 5 along x and overlaps half of it.
        var h = _bridge.Create(
            new { type = "solid", kind = "box", center = P(0, 0, 0), size = P(10, 10, 10) },
            new { type = "solid", kind = "box", center = P(5, 0, 0), size = P(10, 10, 10) },
            new { type = "extruded_solid", profile = new[] { P(0, 0), P(4, 0), P(4, 5) }, height = 2 },
            new { type = "revolved_solid", profile = new[] { P(1, 0), P(2, 0), P(2, 1), P(1, 1) }, axis_origin = P(0, 0, 0) },
            new { type = "lofted_solid", interpolation = "ruled", sections = new[] { new { center = P(0, 0, 0), radius = 2 }, new { center = P(0, 0, 4), radius = 1 } } });
        double Volume(string handle) => Geometry(handle).GetProperty("volume").GetDouble();
        Assert.Equal(1000, Volume(h[0]), 6);
        // The triangle (0,0),(4,0),(4,5) has area ½·4·5 = 10, and a height of 2 gives 20.
        Assert.Equal(20, Volume(h[2]), 6);
        // The profile is a unit square whose distance from the axis runs from 1 to 2, so revolving
        // it gives π(2²−1²)·1 = 3π, checked to one decimal.
        Assert.Equal(3 * Math.PI, Volume(h[3]), 1);

        var copies = _bridge.Create(
            new { type = "solid_boolean", @operator = "subtract", source_handles = new[] { h[0], h[1] } },
            new { type = "solid_transform_copy", source_handle = h[0], transform = new { kind = "translation", displacement = P(0, 0, 20) } },
            new { type = "drilled_solid_copy", source_handle = h[0], start = P(0, 0, 10), direction = P(0, 0, -1), radius = 1, depth = 20 });
        // Taking h[1] (x 0..10) from h[0] (x -5..5) removes the x 0..5 half, which leaves 500.
        Assert.Equal(500, Volume(copies[0]), 6);
        // Translating by (0,0,20) moves the box's minimum corner from (-5,-5,-5) to (-5,-5,15).
        Assert.Equal([-5, -5, 15], Xyz(Geometry(copies[1]).GetProperty("bounds").GetProperty("min")));
        // A radius 1 hole from the top face at z 10, 20 deep, runs through all 10 units of the box
        // and removes about π·10 ≈ 31.4, so the result falls between 960 and 1000.
        Assert.True(Volume(copies[2]) < 1000 && Volume(copies[2]) > 960);
        // The copies leave the source box at its full volume.
        Assert.Equal(1000, Volume(h[0]), 6);

        var outline = _bridge.Create(new { type = "polyline", vertices = new[] { new { point = P(0, 0) }, new { point = P(3, 0) }, new { point = P(3, 3) } }, closed = true })[0];
        var made = _bridge.Create(new { type = "region", source_handles = new[] { outline } }, new { type = "profile_solid", profile_handle = outline, height = 4 });
        // The closed 3 by 3 right triangle has area 4.5, and extruding it by 4 gives 18.
        Assert.Equal(4.5, Geometry(made[0]).GetProperty("area").GetDouble(), 9);
        Assert.Equal(18, Volume(made[1]), 6);

        // A copy that would need no material removed refuses, and nothing is appended.
        Assert.Equal("NO_MATERIAL_REMOVED", _bridge.Write("create_entities", new { entities = new[] { new { type = "drilled_solid_copy", source_handle = h[0], start = P(100, 0, 0), direction = P(0, 0, 1), radius = 1, depth = 2 } } }).GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void SolidsFromFacesCurvesAndFinishes()
    {
        var box = _bridge.Create(new { type = "solid", kind = "box", center = P(0, 0, 0), size = P(10, 10, 10) })[0];
        var topology = _bridge.Data("inspect_solid_topology", new { handles = new[] { box } });
        // The token names this topology snapshot; face and edge ids are only used together with
        // it.
        var token = topology.GetProperty("snapshot_token").GetString();
        // The top face is the one whose lowest z is above 4.9, that is the face at z 5.
        var top = topology.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("bounds").GetProperty("min")[2].GetDouble() > 4.9).GetProperty("native_id").GetString();
        var edge = topology.GetProperty("edges")[0].GetProperty("native_id").GetString();
        var path = _bridge.Create(new { type = "line", start = P(0, 20), end = P(10, 20) })[0];
        var spline = _bridge.Create(new { type = "spline", degree = 1, control_points = new[] { P(0, 30), P(10, 30) }, knots = new[] { 0.0, 0, 1, 1 } })[0];
        var h = _bridge.Create(
            new { type = "face_profile_solid", profile_face = new { handle = box, topology_token = token, face_id = top }, distance = 2 },
            new { type = "curve_solid", path_handle = path, radius = 1 },
            new { type = "curve_spline", spline_handle = spline, height = 3 },
            new { type = "solid_finishing_copy", source_handle = box, kind = "fillet_copy", topology_token = token, subentities = new[] { edge }, size = 1 },
            new { type = "swept_solid", profile = new[] { P(0, 0), P(2, 0), P(2, 2) }, height = 3 });
        // The 10 by 10 top face extruded by 2 gives 200, and the minimum z of 5 shows the solid
        // grows up from that face.
        Assert.Equal(200, Geometry(h[0]).GetProperty("volume").GetDouble(), 6);
        Assert.Equal([-5, -5, 5], Xyz(Geometry(h[0]).GetProperty("bounds").GetProperty("min")));
        // A radius 1 pipe along the 10-long line has volume π·1²·10 = 10π, compared with no
        // decimals.
        Assert.Equal(10 * Math.PI, Geometry(h[1]).GetProperty("volume").GetDouble(), 0);
        // The straight spline is 10 long, and a height of 3 gives a surface of area 30.
        Assert.Equal(30, Geometry(h[2]).GetProperty("area").GetDouble(), 9);
        Assert.Equal(1000, Geometry(h[3]).GetProperty("volume").GetDouble(), 6);
        // The profile triangle has area ½·2·2 = 2, and a height of 3 gives 6.
        Assert.Equal(6, Geometry(h[4]).GetProperty("volume").GetDouble(), 6);
        // A finish bound to another snapshot refuses before anything is cloned.
        Assert.Equal("STALE_TOPOLOGY", _bridge.Write("create_entities", new { entities = new[] { new { type = "solid_finishing_copy", source_handle = box, kind = "fillet_copy", topology_token = "0", subentities = new[] { edge }, size = 1 } } }).GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void ModelExtrusionMakesABodyWithHistory()
    {
        var result = _bridge.Write("create_entities", new
        {
            entities = new[] { new { type = "model_extrusion", profile = new { kind = "polygon", vertices = new[] { P(0, 0), P(10, 0), P(10, 6) } }, plane = new { origin = P(0, 0, 0), x_axis = P(1, 0, 0), y_axis = P(0, 1, 0) }, distance = 5 } },
        });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        var body = result.GetProperty("data").GetProperty("created")[0].GetProperty("handle").GetString()!;
        // The triangle (0,0),(10,0),(10,6) has area 30, and a distance of 5 gives 150.
        Assert.Equal(150, Geometry(body).GetProperty("volume").GetDouble(), 6);
        // The history check looks only for the word extrusion anywhere in the serialized answer.
        var nodes = _bridge.Data("inspect_model_history", new { handles = new[] { body } }).ToString();
        Assert.Contains("extrusion", nodes);
        // Three collinear vertices enclose no area, and the request is refused as
        // INVALID_GEOMETRY.
        Assert.Equal("INVALID_GEOMETRY", _bridge.Write("create_entities", new { entities = new[] { new { type = "model_extrusion", profile = new { kind = "polygon", vertices = new[] { P(0, 0), P(1, 0), P(2, 0) } }, plane = new { origin = P(0, 0, 0), x_axis = P(1, 0, 0), y_axis = P(0, 1, 0) }, distance = 5 } } }).GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void PreflightRefuses()
    {
        string Code(JsonElement result) => result.GetProperty("error").GetProperty("code").GetString()!;
        var line = new { type = "line", start = P(0, 0), end = P(1, 0) };
        // Write fills expected_revision only when it is missing, so this "9.9" is sent as given
        // and no longer matches the document revision.
        Assert.Equal("STALE_DOCUMENT", Code(_bridge.Write("create_entities", new { entities = new[] { line }, expected_revision = "9.9" })));
        // An argument object holding only the common fields is refused by each of the three write
        // operations.
        foreach (var write in new[] { "create_entities", "modify_entities", "modify_structure" }) Assert.Equal("INVALID_ARGUMENT", Code(_bridge.Write(write, new { })));
        // A section view request that gives only a name is refused.
        Assert.Equal("INVALID_ARGUMENT", Code(_bridge.Write("modify_structure", new { operations = new[] { new { type = "create_section_view", name = "S" } } })));
        Assert.Equal("LAYER_UNAVAILABLE", Code(_bridge.Write("create_entities", new { entities = new[] { new { type = "line", start = P(0, 0), end = P(1, 0), layer = "Nope" } } })));
        Assert.Equal("TEXT_STYLE_UNAVAILABLE", Code(_bridge.Write("create_entities", new { entities = new[] { new { type = "text", text = "x", position = P(0, 0), text_style = "Nope" } } })));
        Assert.Equal("DIMENSION_STYLE_UNAVAILABLE", Code(_bridge.Write("create_entities", new { entities = new[] { new { type = "dimension", first = P(0, 0), second = P(1, 0), dimension_style = "Nope" } } })));
        Assert.Equal("ANNOTATION_STYLE_UNAVAILABLE", Code(_bridge.Write("create_entities", new { entities = new[] { new { type = "table", position = P(0, 0), table_style = "Nope" } } })));
        var circle = _bridge.Drawing.Append(new Circle(Teigha.Geometry.Point3d.Origin, Teigha.Geometry.Vector3d.ZAxis, 1))[0].Handle.ToString();
        var shared = new { type = "associative_hatch", boundaries = new[] { new[] { circle } } };
        // The same circle handle used as the boundary of two associative hatches in one request is
        // refused as INVALID_OPERATION_ORDER.
        Assert.Equal("INVALID_OPERATION_ORDER", Code(_bridge.Write("create_entities", new { entities = new[] { shared, shared } })));

        var db = _bridge.Drawing.Database;
        // With the current layer locked, a line that names no layer is refused; the layer is
        // unlocked again so the later checks do not trip over it.
        using (var tr = db.TransactionManager.StartTransaction()) { ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForWrite)).IsLocked = true; tr.Commit(); }
        Assert.Equal("LAYER_UNAVAILABLE", Code(_bridge.Write("create_entities", new { entities = new[] { line } })));
        using (var tr = db.TransactionManager.StartTransaction()) { ((LayerTableRecord)tr.GetObject(db.Clayer, OpenMode.ForWrite)).IsLocked = false; tr.Commit(); }

        // While a read-only drawing is open in the host, the write is refused as
        // DOCUMENT_READ_ONLY; the using closes that drawing before the units check.
        using (var readOnly = new Drawing(readOnly: true))
            Assert.Equal("DOCUMENT_READ_ONLY", Code(_bridge.Write("create_entities", new { entities = new[] { line } })));

        // Write still sends units Millimeters while the drawing's units are now inches, and the
        // write is refused as UNSUPPORTED_UNITS.
        db.Insunits = UnitsValue.Inches;
        Assert.Equal("UNSUPPORTED_UNITS", Code(_bridge.Write("create_entities", new { entities = new[] { line } })));
    }
}
