/*
 * Runs the model feature writers of modify_entities against boxes that Model builds with
 * create_entities, then checks each result by reading it back with inspect_model_history,
 * inspect_objects or inspect_solid_topology. Each test has its own Model and so its own bridge,
 * which Dispose releases. Every write passes expected_last_item_id, read from Last just before the
 * edit, so each edit builds on the current tip of the history. Edits that pick faces or edges also
 * pass the token from the same topology read that supplied the ids. Most tests end by checking the
 * error code of a refused edit.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;
using static NanoCADBridge.Tests.Model;

namespace NanoCADBridge.Tests;

/// <summary>The model feature writers through modify_entities, each read back with inspect_model_history and refusing one mistake.</summary>
public sealed class ModelFeatureWriterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so tests never share a drawing or a
    /// body.
    /// </summary>
    readonly Model _m = new();
    public void Dispose() => _m.Dispose();

    string Axis(double y = -5) => _m.Bridge.Drawing.Append(new Line(new Point3d(0, y, 0), new Point3d(10, y, 0)))[0].Handle.ToString();
    /// <summary>
    /// Reads parameters.kind and throws if it is missing. Kinds below falls back to runtime_type
    /// for nodes that have no kind.
    /// </summary>
    string Kind(JsonElement node) => node.GetProperty("parameters").GetProperty("kind").GetString()!;
    string[] Kinds(string body) => _m.Nodes(body).Select(n => n.GetProperty("parameters").TryGetProperty("kind", out var k) ? k.GetString()! : n.GetProperty("runtime_type").GetString()!).ToArray();

    [Fact]
    public void FeatureRevolutionAndFeatureRevolutionAddToTheHistory()
    {
        // The default box is 20 x 10 x 10, so its volume is 2000.
        var (body, ids) = _m.Body();
        // A 5 x 6 rectangle on the plane z = 10, extruded 5 in reverse, cuts a pocket into the top
        // of the box. The history gets a second sketch, profile and extrusion.
        _m.Ok(body, new { type = "add_model_feature", expected_last_item_id = _m.Last(body), part_operation = "cut", extrusion = Extrusion(Rect(5, 2, 10, 8), 5, XY(10), "reverse") });
        Assert.Equal(["sketch", "profile", "extrusion", "sketch", "profile", "extrusion"], Kinds(body));
        // The writer's "cut" reads back as the native operation name OperCut.
        Assert.Equal("OperCut", _m.Nodes(body)[^1].GetProperty("parameters").GetProperty("part_operation").GetString());

        // The section's plane has its y axis along world Z, so the rectangle's y range from -5 to
        // -2 lies along Z. It is revolved 90 degrees about the line at y = -5.
        _m.Ok(body, new { type = "add_model_revolution", expected_last_item_id = _m.Last(body), axis_handle = Axis(), angle_degrees = 90, section = Extrusion(Rect(0, -5, 20, -2), 1, new { origin = P(0, 0, 0), x_axis = P(1, 0, 0), y_axis = P(0, 0, 1) }) });
        Assert.Equal("revolution", Kind(_m.Nodes(body)[^1]));

        // Revolves the profile that the first extrusion already owns, taken from the creation
        // receipt, instead of drawing a new section.
        _m.Ok(body, new { type = "add_model_revolution_from_profile", expected_last_item_id = _m.Last(body), profile_id = S(ids, "profile_id"), axis_handle = Axis(-1), angle_degrees = 45 });
        Assert.Equal("revolution", Kind(_m.Nodes(body)[^1]));
        Assert.Equal(S(ids, "profile_id"), _m.Nodes(body)[^1].GetProperty("parameters").GetProperty("profile_id").GetString());

        // expected_last_item_id names the first extrusion, which is no longer the tip of the
        // history, so the edit fails its precondition.
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "add_model_revolution_from_profile", expected_last_item_id = S(ids, "feature_id"), profile_id = S(ids, "profile_id"), axis_handle = Axis(-1), angle_degrees = 45 }));
        // An angle of 400 degrees is refused as an invalid argument.
        Assert.Equal("INVALID_ARGUMENT", _m.Refused(body, new { type = "add_model_revolution", expected_last_item_id = _m.Last(body), axis_handle = Axis(), angle_degrees = 400, section = Extrusion() }));
    }

    [Fact]
    public void PlacementAddsThenChangesARotation()
    {
        var (body, _) = _m.Body();
        // Without a feature_id, set_model_placement appends a new rotation node. Here it turns 90
        // degrees about the third axis.
        _m.Ok(body, new { type = "set_model_placement", expected_last_item_id = _m.Last(body), rotation_degrees = new[] { 0.0, 0, 90 } });
        var rotation = _m.Nodes(body)[^1];
        var id = S(rotation, "mc_id");
        // With the rotation's feature_id, the same operation changes that node in place. The last
        // node keeps its id, so no node was added.
        _m.Ok(body, new { type = "set_model_placement", feature_id = id, expected_last_item_id = _m.Last(body), rotation_degrees = new[] { 0.0, 0, 45 } });
        Assert.Equal(id, S(_m.Nodes(body)[^1], "mc_id"));
        // The new angle shows up as a model variable hosted by the rotation node.
        Assert.Contains(_m.Variables(body).EnumerateArray(), v => v.GetProperty("host_object_id").GetString() == id && v.GetProperty("value").GetDouble() == 45);
        // A rotation needs three angles, so two are refused.
        Assert.Equal("INVALID_ARGUMENT", _m.Refused(body, new { type = "set_model_placement", expected_last_item_id = _m.Last(body), rotation_degrees = new[] { 0.0, 90 } }));
    }

    [Fact]
    public void FilletAndChamferRoundEdgesOfTheTopologySnapshot()
    {
        var (body, _) = _m.Body();
        // Something erased earlier in the drawing does not disturb the feature's checks.
        Assert.True(_m.Bridge.Write("modify_entities", new { operations = new[] { new { type = "erase", handles = new[] { Axis() } } } }).GetProperty("success").GetBoolean());
        // The token is read again before each edit so that it describes the body as it stands
        // after the previous feature. Edge ids "1" and "10" refer to that snapshot.
        string Token() => S(_m.Read(body, null, "inspect_solid_topology"), "snapshot_token");
        _m.Ok(body, new { type = "add_model_fillet", expected_last_item_id = _m.Last(body), topology_token = Token(), edge_ids = new[] { "1" }, size = 2 });
        Assert.Equal("fillet", Kind(_m.Nodes(body)[^1]));
        _m.Ok(body, new { type = "add_model_chamfer", expected_last_item_id = _m.Last(body), topology_token = Token(), edge_ids = new[] { "10" }, size = 1 });
        Assert.Equal("chamfer", Kind(_m.Nodes(body)[^1]));
        // A token that matches no snapshot gives STALE_TOPOLOGY, whatever the edge id.
        Assert.Equal("STALE_TOPOLOGY", _m.Refused(body, new { type = "add_model_chamfer", expected_last_item_id = _m.Last(body), topology_token = "stale", edge_ids = new[] { "11" }, size = 1 }));
    }

    [Fact]
    public void ShellAndShellThickness()
    {
        var (body, _) = _m.Body();
        var faces = _m.Faces(body);
        // The top face is the one whose plane origin is at z 10.
        var top = faces.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").GetProperty("origin")[2].GetDouble() == 10);
        // The shell leaves the top face open and hollows the box inward with walls 1 thick.
        _m.Ok(body, new { type = "add_model_shell", expected_last_item_id = _m.Last(body), face_token = S(faces, "face_token"), open_face_ids = new[] { S(top, "model_face_id") }, thickness = 1 });
        var shell = _m.Nodes(body)[^1];
        Assert.Equal("shell", Kind(shell));
        Assert.Equal("STALE_TOPOLOGY", _m.Refused(body, new { type = "add_model_shell", expected_last_item_id = _m.Last(body), face_token = "stale", open_face_ids = new[] { S(top, "model_face_id") }, thickness = 1 }));
        // Changes the existing shell node's thickness instead of adding a second shell.
        _m.Ok(body, new { type = "set_model_shell_thickness", feature_id = S(shell, "mc_id"), expected_last_item_id = _m.Last(body), thickness = 2 });
        Assert.Equal(2, _m.Node(body, S(shell, "mc_id")).GetProperty("parameters").GetProperty("thickness").GetDouble());
        // With walls 2 thick and an open top, the cavity is (20 - 4) x (10 - 4) x (10 - 2) = 16 x
        // 6 x 8 = 768, which leaves 1232.
        Near(2000 - 16 * 6 * 8, _m.Volume(body), 1e-6);
        // "1:~999" names no node of this body, so it is out of scope.
        Assert.Equal("OUT_OF_SCOPE", _m.Refused(body, new { type = "set_model_shell_thickness", feature_id = "1:~999", expected_last_item_id = _m.Last(body), thickness = 2 }));
        // The rebuilt shell still reads face by face, and the body can go.
        Assert.NotEqual(0, _m.Faces(body).GetProperty("faces").GetArrayLength());
        Assert.True(_m.Bridge.Write("modify_entities", new { operations = new[] { new { type = "erase", handles = new[] { body } } } }).GetProperty("success").GetBoolean());

        (body, _) = _m.Body();
        faces = _m.Faces(body);
        top = faces.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").GetProperty("origin")[2].GetDouble() == 10);
        // outside = true grows the walls outward, so the box itself becomes the cavity.
        _m.Ok(body, new { type = "add_model_shell", expected_last_item_id = _m.Last(body), face_token = S(faces, "face_token"), open_face_ids = new[] { S(top, "model_face_id") }, thickness = 1, outside = true });
        var bounds = _m.Solid(body).GetProperty("bounds");
        // The bounds grow by 1 on every side except the open top, which stays at z 10. They are
        // rounded to 6 decimals to absorb floating noise.
        Assert.Equal([-1.0, -1, -1, 21, 11, 10], bounds.GetProperty("min").EnumerateArray().Concat(bounds.GetProperty("max").EnumerateArray()).Select(v => Math.Round(v.GetDouble(), 6)));
        // The outer block is 22 x 12 x 11 = 2904. Less the 2000 cavity, that leaves 904.
        Near(22 * 12 * 11 - 2000, _m.Volume(body), 1e-6);
    }

    [Fact]
    public void PatternsRepeatAFeatureAndSuppressOneElement()
    {
        // A 100 x 100 plate 10 thick, so that copies of a small pocket fit on it.
        var (body, _) = _m.Body(Extrusion(Rect(0, 0, 100, 100), 10));
        // A 5 x 5 pocket 5 deep, cut from the top face at x and y 5 to 10.
        _m.Ok(body, new { type = "add_model_feature", expected_last_item_id = _m.Last(body), part_operation = "cut", extrusion = Extrusion(Rect(5, 5, 10, 10), 5, XY(10), "reverse") });
        var hole = S(_m.Nodes(body)[^1], "mc_id");
        var edges = _m.Edges(body);
        // Keeps the straight edges with both ends at z 0. These are the plate's bottom edges,
        // because the pocket only reaches down to z 5. The first two serve as the pattern's
        // directions.
        var straight = edges.GetProperty("edges").EnumerateArray().Where(e => e.GetProperty("circle").ValueKind == JsonValueKind.Null && e.GetProperty("start")[2].GetDouble() == 0 && e.GetProperty("end")[2].GetDouble() == 0).Select(e => S(e, "model_edge_id")).ToArray();
        // Repeats the pocket 3 times along the first direction and 2 along the second, 20 apart
        // each way.
        _m.Ok(body, new { type = "add_model_rectangular_pattern", expected_last_item_id = _m.Last(body), source_feature_ids = new[] { hole }, edge_token = S(edges, "edge_token"), edge_ids = straight[..2], counts = new[] { 3, 2 }, spacings = new[] { 20.0, 20 } });
        var pattern = _m.Nodes(body)[^1];
        Assert.Equal("rectangular_pattern", Kind(pattern));
        // Changes a single element of the grid, the one at indexes 1 and 1.
        _m.Ok(body, new { type = "set_model_pattern_element", feature_id = S(pattern, "mc_id"), expected_last_item_id = _m.Last(body), index1 = 1, index2 = 1 });
        // Widens the first direction to 4 copies, 15 apart, on the same pattern node.
        _m.Ok(body, new { type = "set_model_rectangular_pattern", feature_id = S(pattern, "mc_id"), expected_last_item_id = _m.Last(body), counts = new[] { 4, 2 }, spacings = new[] { 15.0, 20 } });
        Assert.Equal("STALE_TOPOLOGY", _m.Refused(body, new { type = "add_model_rectangular_pattern", expected_last_item_id = _m.Last(body), source_feature_ids = new[] { hole }, edge_token = "stale", edge_ids = straight[..1], counts = new[] { 3 }, spacings = new[] { 20.0 } }));
        // The pocket is an extrusion, not a pattern, so it has no elements to set.
        Assert.Equal("UNSUPPORTED_ENTITY_TYPE", _m.Refused(body, new { type = "set_model_pattern_element", feature_id = hole, expected_last_item_id = _m.Last(body), index1 = 1 }));

        // Edges are read again because the pattern changed the body and its edge token.
        edges = _m.Edges(body);
        // Only the plate's vertical corner edges are straight and 10 long. The pocket's walls are
        // 5 and the plate's sides are 100.
        var axis = edges.GetProperty("edges").EnumerateArray().First(e => e.GetProperty("circle").ValueKind == JsonValueKind.Null && e.GetProperty("length").GetDouble() == 10);
        // Four copies over 90 degrees about that corner edge. They go in one definition object,
        // not as top-level fields.
        _m.Ok(body, new { type = "add_model_circular_pattern", expected_last_item_id = _m.Last(body), definition = new { source_feature_ids = new[] { hole }, edge_token = S(edges, "edge_token"), axis_edge_id = S(axis, "model_edge_id"), count = 4, angle_degrees = 90 } });
        var circular = _m.Nodes(body)[^1];
        Assert.Equal("circular_pattern", Kind(circular));
        // Changes the circular pattern in place to 3 copies over 60 degrees.
        _m.Ok(body, new { type = "set_model_circular_pattern", feature_id = S(circular, "mc_id"), expected_last_item_id = _m.Last(body), definition = new { count = 3, angle_degrees = 60 } });
    }

    [Fact]
    public void ManufacturingHoleMirrorLoftAndSweep()
    {
        // The box is centered on the origin, from -10 to 10 and -5 to 5, and 10 tall.
        var (body, ids) = _m.Body(Extrusion(Rect(-10, -5, 10, 5)));
        var faces = _m.Faces(body);
        var top = faces.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").GetProperty("origin")[2].GetDouble() == 10);
        // A blind, flat-bottomed hole 6 across and 5 deep, started on the top face at x 5.
        var hole = new { face_token = S(faces, "face_token"), face_id = S(top, "model_face_id"), center = new[] { 5.0, 0, 10 }, diameter = 6, through = false, depth = 5, seat = "none", flat_bottom = true };
        _m.Ok(body, new { type = "add_model_hole", expected_last_item_id = _m.Last(body), definition = hole });
        var added = _m.Nodes(body)[^1];
        Assert.Equal("hole", Kind(added));
        // The with expression copies the anonymous definition with only the diameter and depth
        // changed.
        _m.Ok(body, new { type = "set_model_hole", feature_id = S(added, "mc_id"), expected_last_item_id = _m.Last(body), definition = hole with { diameter = 8, depth = 7 } });
        // Radius 4 and depth 7 remove pi x 16 x 7, about 351.9, leaving about 1648.1. The default
        // 0.5% tolerance absorbs the faceted wall.
        Near(2000 - Math.PI * 16 * 7, _m.Volume(body));
        // Resizing the hole keeps the face it was placed on.
        Assert.Equal(S(top, "model_face_id"), _m.Node(body, S(added, "mc_id")).GetProperty("parameters").GetProperty("face_id").GetString());
        // A thread on the hole's wall, started at its rim, is the hole's thread.
        faces = _m.Faces(body);
        var edges = _m.Edges(body);
        // The only cylindrical face is the hole's wall.
        var wall = faces.GetProperty("faces").EnumerateArray().First(f => f.TryGetProperty("cylinder", out var c) && c.ValueKind == JsonValueKind.Object);
        // The rim is the circular edge centered at z 10, where the hole meets the top face.
        var rim = edges.GetProperty("edges").EnumerateArray().First(e => e.GetProperty("circle") is { ValueKind: JsonValueKind.Object } c && c.GetProperty("center")[2].GetDouble() == 10);
        _m.Ok(body, new { type = "add_model_thread", expected_last_item_id = _m.Last(body), definition = new { face_token = S(faces, "face_token"), face_id = S(wall, "model_face_id"), edge_token = S(edges, "edge_token"), front_edge_id = S(rim, "model_edge_id"), pitch = 1.25, right_handed = true, @internal = true, full_length = true } });
        // After the thread is added, the hole's parameters point at the new thread node.
        Assert.Equal(S(_m.Nodes(body)[^1], "mc_id"), _m.Node(body, S(added, "mc_id")).GetProperty("parameters").GetProperty("thread_id").GetString());
        Assert.Equal("STALE_TOPOLOGY", _m.Refused(body, new { type = "add_model_hole", expected_last_item_id = _m.Last(body), definition = new { face_token = "stale", face_id = S(top, "model_face_id"), center = new[] { 5.0, 5, 10 }, diameter = 3, through = true, seat = "none", flat_bottom = true } }));

        // Mirroring about YZ puts a copy of the hole at x -5.
        _m.Ok(body, new { type = "add_model_mirror", expected_last_item_id = _m.Last(body), definition = new { source_feature_ids = new[] { S(added, "mc_id") }, reference_plane = "YZ" } });
        Assert.Equal("mirror", Kind(_m.Nodes(body)[^1]));
        // Two holes of the same size now remove 2 x pi x 16 x 7.
        Near(2000 - 2 * Math.PI * 16 * 7, _m.Volume(body));

        // A second box above a first: a loft of their profiles fills the gap, a sweep adds its path's length of the profile below.
        (body, ids) = _m.Body(Extrusion(Rect(-10, -5, 10, 5)));
        // Adds a second 20 x 10 block from z 30 to 35, so the history has two profiles.
        _m.Ok(body, new { type = "add_model_feature", expected_last_item_id = _m.Last(body), part_operation = "add", extrusion = Extrusion(Rect(-10, -5, 10, 5), 5, XY(30)) });
        // Both profile ids are collected in history order, lower first.
        var profiles = _m.Nodes(body).Where(n => Kind(n) == "profile").Select(n => S(n, "mc_id")).ToArray();
        _m.Ok(body, new { type = "add_model_loft", expected_last_item_id = _m.Last(body), definition = new { profile_ids = profiles, part_operation = "add" } });
        // The loft joins the boxes into one prism 35 tall, from z 0 to 35, over an area of 200:
        // 7000.
        Near(200 * 35, _m.Volume(body), 1e-6);
        // A path from the origin straight down 20.
        var path = _m.Bridge.Drawing.Append(new Line(new Point3d(0, 0, 0), new Point3d(0, 0, -20)))[0].Handle.ToString();
        // Sweeps the first box's profile from z 0 down to z -20, which adds 200 x 20 = 4000.
        _m.Ok(body, new { type = "add_model_sweep", expected_last_item_id = _m.Last(body), definition = new { profile_id = S(ids, "profile_id"), path_handles = new[] { path }, taper_angle = 0.0, orientation = "normal_to_path", part_operation = "add" } });
        Near(200 * 55, _m.Volume(body), 1e-6);
    }

    [Fact]
    public void RebuildSuppressionReorderDeletionAndErase()
    {
        var (body, ids) = _m.Body();
        // The top face's id is recorded before the cut to check that it survives the cut.
        var top = _m.Faces(body).GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").GetProperty("origin")[2].GetDouble() == 10);
        _m.Ok(body, new { type = "add_model_feature", expected_last_item_id = _m.Last(body), part_operation = "cut", extrusion = Extrusion(Rect(5, 2, 10, 8), 5, XY(10), "reverse") });
        var cut = S(_m.Nodes(body)[^1], "mc_id");
        // After the pocket is cut, the same model_face_id still names the face at z 10.
        Assert.Equal(10, _m.Faces(body).GetProperty("faces").EnumerateArray().Single(f => S(f, "model_face_id") == S(top, "model_face_id")).GetProperty("plane").GetProperty("origin")[2].GetDouble());
        // The pocket removes 5 x 6 x 5 = 150.
        Near(2000 - 150, _m.Volume(body), 1e-6);
        // A rebuild is accepted with the current tip and refused with an older one.
        _m.Ok(body, new { type = "rebuild_model", expected_last_item_id = _m.Last(body) });
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "rebuild_model", expected_last_item_id = S(ids, "feature_id") }));

        // Without a suppressed argument, the call suppresses the feature.
        _m.Ok(body, new { type = "set_model_feature_suppression", feature_id = cut, expected_last_item_id = _m.Last(body) });
        Assert.True(_m.Node(body, cut).GetProperty("suppressed").GetBoolean());
        // With the cut suppressed the box is whole again. Unsuppressing it brings the 150 cut
        // back.
        Near(2000, _m.Volume(body), 1e-6);
        _m.Ok(body, new { type = "set_model_feature_suppression", feature_id = cut, expected_last_item_id = _m.Last(body), suppressed = false });
        Assert.False(_m.Node(body, cut).GetProperty("suppressed").GetBoolean());
        Near(2000 - 150, _m.Volume(body), 1e-6);
        // An unknown feature id is refused as out of scope, as in the shell test.
        Assert.Equal("OUT_OF_SCOPE", _m.Refused(body, new { type = "set_model_feature_suppression", feature_id = "1:~999", expected_last_item_id = _m.Last(body) }));

        // The cut's sketch may move first; the cut itself may not move before the profile it is built from.
        var sketch = S(_m.Nodes(body)[3], "mc_id");
        // Without a target position, the sketch moves to the front of the history.
        _m.Ok(body, new { type = "reorder_model_feature", feature_id = sketch, expected_last_item_id = _m.Last(body) });
        Assert.Equal(sketch, S(_m.Nodes(body)[0], "mc_id"));
        // Moving the cut to the front would place it ahead of its own profile.
        Assert.Equal("INVALID_OPERATION_ORDER", _m.Refused(body, new { type = "reorder_model_feature", feature_id = cut, expected_last_item_id = _m.Last(body) }));

        // The deletion token comes from inspect_model_history with model_feature_deletion_ids. The
        // delete is only accepted with that token.
        var deletion = _m.Read(body, new { model_feature_deletion_ids = new[] { cut } }).GetProperty("feature_deletions")[0];
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "delete_model_feature", feature_id = cut, deletion_token = "stale", expected_last_item_id = _m.Last(body) }));
        _m.Ok(body, new { type = "delete_model_feature", feature_id = cut, deletion_token = S(deletion, "deletion_token"), expected_last_item_id = _m.Last(body) });
        Assert.DoesNotContain(_m.Nodes(body), n => S(n, "mc_id") == cut);
        // Deleting the cut restores the full 2000.
        Near(2000, _m.Volume(body), 1e-6);

        // Two operations in one batch: an erase, then a draw-order change on the erased body. The
        // whole batch is refused with INVALID_OPERATION_ORDER.
        var mixed = _m.Bridge.Write("modify_entities", new { operations = new object[] { new { type = "erase", handles = new[] { body } }, new { type = "set_draw_order", handles = new[] { body }, position = "top" } } });
        Assert.Equal("INVALID_OPERATION_ORDER", mixed.GetProperty("error").GetProperty("code").GetString());
        // Edit fills in the body's handle because the erase names none.
        _m.Ok(body, new { type = "erase" });
        // Reads of an erased body report OBJECT_ERASED rather than OBJECT_NOT_FOUND.
        Assert.Equal("OBJECT_ERASED", _m.Bridge.Error("inspect_model_history", new { handles = new[] { body } }));
    }
}
