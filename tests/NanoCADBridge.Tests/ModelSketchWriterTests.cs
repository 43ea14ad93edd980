/*
 * Drives the sketch, profile, extrusion-extent, datum-plane, constraint and variable writes
 * through a shared Model fixture, and reads the state back after each write. Every test starts
 * from its own body from _m.Body() and applies writes with _m.Ok. It then checks the result
 * through Node, Read, Solid or Variables. Last, it sends a near copy of a write with a stale
 * token, a foreign id or a bad value, and compares the error code from _m.Refused. Many writes
 * carry a token taken from a read just before them. Once a write succeeds, that same token is
 * refused, so each read must come after the write it has to reflect.
 */
using System.Text.Json;
using Xunit;
using static NanoCADBridge.Tests.Model;

namespace NanoCADBridge.Tests;

/// <summary>Sketches, profiles, datum planes, constraints and parameters through the dispatch, each read back and refusing one mistake.</summary>
public sealed class ModelSketchWriterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance of the class for every test, so each test gets its own Model,
    /// and Dispose releases it when that test ends.
    /// </summary>
    readonly Model _m = new();
    public void Dispose() => _m.Dispose();

    /// <summary>
    /// Builds one line segment in the shape the sketch and profile writes take. For example, L(0,
    /// 0, 30, 0) runs 30 units along x. Passing an element id keeps an existing element; the add
    /// list for profile elements leaves it null so new elements are made.
    /// </summary>
    static object L(double x0, double y0, double x1, double y1, string? id = null) => new { element_id = id, start = new { x = x0, y = y0 }, end = new { x = x1, y = y1 } };
    /// <summary>
    /// The node's parameters object holds the values the frame and support checks read: origin,
    /// x_axis and support_id.
    /// </summary>
    JsonElement Sketch(string body, string id) => _m.Node(body, id).GetProperty("parameters");
    /// <summary>
    /// Single throws when the id is missing or matches twice, so a lost or duplicated variable
    /// fails the test instead of returning the wrong one.
    /// </summary>
    JsonElement Variable(string body, string id) => _m.Variables(body).EnumerateArray().Single(v => S(v, "mc_id") == id);

    [Fact]
    public void SketchGeometryFrameVisibilityAndLifecycle()
    {
        var (body, ids) = _m.Body();
        var sketch = S(ids, "sketch_id");
        // The geometry write below reuses these element ids, so it rewrites the base profile's
        // existing segments instead of adding new ones.
        var elements = _m.Node(body, S(ids, "profile_id")).GetProperty("parameters").GetProperty("element_ids").EnumerateArray().Select(e => e.GetString()).ToArray();
        // The three segments run 0,0 to 30,0 to 30,10 to 0,10, which doubles the original x span
        // to 30.
        _m.Ok(body, new { type = "set_model_sketch_geometry", sketch_id = sketch, elements = new[] { L(0, 0, 30, 0, elements[0]), L(30, 0, 30, 10, elements[1]), L(30, 10, 0, 10, elements[2]) } });
        var geometry = _m.Read(body, new { model_sketch_ids = new[] { sketch } });
        // The two reads are joined into one string, so the 30 may come from either the
        // document_sketches listing or the sketch_geometry read.
        Assert.Contains("30", geometry.GetProperty("document_sketches").ToString() + _m.Read(body, new { model_sketch_ids = new[] { sketch }, sketch_geometry_ids = new[] { sketch } }));
        // The same write naming a sketch that is not part of this body is refused as OUT_OF_SCOPE.
        Assert.Equal("OUT_OF_SCOPE", _m.Refused(body, new { type = "set_model_sketch_geometry", sketch_id = "1:~999", elements = new[] { L(0, 0, 30, 0, elements[0]) } }));

        _m.Ok(body, new { type = "set_model_sketch_frame", sketch_id = sketch, frame = XY(5) });
        // Index 2 of the origin array is its z coordinate, which the frame write has set to 5.
        Assert.Equal(5, Sketch(body, sketch).GetProperty("origin")[2].GetDouble());

        _m.Ok(body, new { type = "set_model_sketch_visibility", sketch_id = sketch, visible = true });
        // Visibility is read from the presentation block of the inspect_sketch_constraints read,
        // not from the node listing.
        var presentation = _m.Read(body, new { model_object_id = sketch }, "inspect_sketch_constraints").GetProperty("presentation");
        Assert.True(presentation.GetProperty("visible").GetBoolean(), presentation.ToString());
        // A feature id in the sketch slot is refused by entity type, not as a missing object.
        Assert.Equal("UNSUPPORTED_ENTITY_TYPE", _m.Refused(body, new { type = "set_model_sketch_visibility", sketch_id = S(ids, "feature_id"), visible = true }));

        _m.Ok(body, new { type = "enter_model_sketch_edit", sketch_id = sketch });
        _m.Ok(body, new { type = "exit_model_sketch_edit", sketch_id = sketch });
        // Entering and then leaving edit mode leaves the sketch unsuppressed; the assertion that
        // follows depends on that.
        Assert.False(_m.Node(body, sketch).GetProperty("suppressed").GetBoolean());
        // A sketch that feeds a live extrusion is not suppressed.
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "suppress_model_sketch", sketch_id = sketch }));
    }

    [Fact]
    public void SketchFrameBindsToTwoBodyEdges()
    {
        var (body, _) = _m.Body();
        // Adds a second extrusion so that the body has edges on its top at z = 10 for the new
        // sketch's frame to bind to.
        _m.Ok(body, new { type = "add_model_feature", expected_last_item_id = _m.Last(body), extrusion = Extrusion(Rect(0, 0, 5, 5), 5, XY(60)) });
        // The new feature's nodes come last, and the sketch sits three from the end, ahead of the
        // nodes added after it.
        var sketch = S(_m.Nodes(body)[^3], "mc_id");
        var edges = _m.Edges(body);
        // Picks the first edge whose two endpoints both have the given coordinate equal to at and
        // z equal to 10. For example, Edge(1, 0) is a top edge lying along y = 0, and Edge(0, 20)
        // is a top edge lying along x = 20.
        string Edge(int axis, double at) => S(edges.GetProperty("edges").EnumerateArray().First(e => new[] { "start", "end" }.All(p => e.GetProperty(p)[axis].GetDouble() == at && e.GetProperty(p)[2].GetDouble() == 10)), "model_edge_id");
        // Both edge ids come from the single Edges read taken above, so only the token passed in
        // differs between the refused call and the accepted call.
        object Frame(string token) => new { type = "set_model_sketch_frame", feature_id = sketch, expected_last_item_id = _m.Last(body), definition = new { edge_token = token, origin_edge_id = Edge(1, 0), axis_edge_id = Edge(0, 20) } };
        Assert.Equal("STALE_TOPOLOGY", _m.Refused(body, Frame("stale")));
        _m.Ok(body, Frame(S(edges, "edge_token")));
        var frame = Sketch(body, sketch);
        // The origin's y and z are pinned to 0 and 10, the line of the origin edge. Its x is only
        // checked to lie within 0 to 20.
        Assert.Equal([0.0, 10], frame.GetProperty("origin").EnumerateArray().Skip(1).Select(v => v.GetDouble()));
        Assert.InRange(frame.GetProperty("origin")[0].GetDouble(), 0, 20);
        // The x axis follows the edge at x = 20, which runs along y, so its y component has
        // magnitude 1 (to nine places) in either direction.
        Assert.Equal(1, Math.Abs(frame.GetProperty("x_axis")[1].GetDouble()), 9);
    }

    [Fact]
    public void ProfilesElementsRegionsRebindAndExtent()
    {
        var (body, ids) = _m.Body();
        var (sketch, profile, feature) = (S(ids, "sketch_id"), S(ids, "profile_id"), S(ids, "feature_id"));
        // Adds a second profile on the base sketch; the base profile stays bound to the extrusion.
        _m.Ok(body, new { type = "create_model_profile_on_sketch", sketch_id = sketch });
        // The newest node of kind profile is the one just made, since nodes are searched from the
        // end.
        var created = _m.Nodes(body).Last(n => n.GetProperty("parameters").GetProperty("kind").GetString() == "profile");
        var second = S(created, "mc_id");
        Assert.NotEqual(profile, second);
        _m.Ok(body, new { type = "suppress_model_profile", profile_id = second });
        Assert.True(_m.Node(body, second).GetProperty("suppressed").GetBoolean());
        _m.Ok(body, new { type = "unsuppress_model_profile", profile_id = second });
        // The base profile feeds the live extrusion, so suppressing it is refused, while the
        // unused second profile could be suppressed.
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "suppress_model_profile", profile_id = profile }));

        // The extrusion cannot take the second profile while that profile comes after it in the
        // feature order. Moving it right after the base profile lets the same write succeed.
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "set_model_extrusion_profile", feature_id = feature, profile_id = second }));
        _m.Ok(body, new { type = "reorder_model_feature", feature_id = second, after_id = profile, expected_last_item_id = _m.Last(body) });
        _m.Ok(body, new { type = "set_model_extrusion_profile", feature_id = feature, profile_id = second });
        Assert.Equal(second, _m.Node(body, feature).GetProperty("parameters").GetProperty("profile_id").GetString());

        var extent = _m.Read(body, new { model_extrusion_extent_ids = new[] { feature } }).GetProperty("extrusion_extents")[0];
        // A symmetric blind extent splits its distance across both sides of the sketch. For
        // example, 25 gives z from -12.5 to 12.5.
        _m.Ok(body, new { type = "set_model_extrusion_extent", feature_id = feature, extent_token = S(extent, "extent_token"), extent = "blind", distance = 25, direction = "symmetric" });
        var terminal = _m.Node(body, feature).GetProperty("parameters").GetProperty("terminal");
        Assert.Equal(25, terminal.GetProperty("distance").GetDouble());
        var bounds = _m.Solid(body).GetProperty("bounds");
        Assert.Equal((-12.5, 12.5), (bounds.GetProperty("min")[2].GetDouble(), bounds.GetProperty("max")[2].GetDouble()));
        // The extent token was used by the successful write, so a second write with it is refused.
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "set_model_extrusion_extent", feature_id = feature, extent_token = S(extent, "extent_token"), extent = "blind", distance = 5 }));

        var elements = _m.Read(body, new { model_profile_element_ids = new[] { second } }).GetProperty("profile_elements")[0];
        var first = elements.ToString();
        // A single open segment cannot bound a region, so the edit is refused as INVALID_GEOMETRY.
        Assert.Equal("INVALID_GEOMETRY", _m.Refused(body, new { type = "edit_model_profile_elements", profile_id = second, elements_token = S(elements, "elements_token"), add = new[] { L(2, 2, 4, 4) } }));
        // Four segments close a 2 by 2 square from (2, 2) to (4, 4), which the profile accepts.
        _m.Ok(body, new { type = "edit_model_profile_elements", profile_id = second, elements_token = S(elements, "elements_token"), add = new[] { L(2, 2, 4, 2), L(4, 2, 4, 4), L(4, 4, 2, 4), L(2, 4, 2, 2) } });
        Assert.NotEqual(first, _m.Read(body, new { model_profile_element_ids = new[] { second } }).GetProperty("profile_elements")[0].ToString());
        // The elements token was used by the add, so even a remove-only edit with it is refused.
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "edit_model_profile_elements", profile_id = second, elements_token = S(elements, "elements_token"), remove = new[] { "1:~3" } }));

        var regions = _m.Read(body, new { model_profile_region_ids = new[] { second } }).GetProperty("profile_regions")[0];
        _m.Ok(body, new { type = "set_model_profile_regions", profile_id = second, regions_token = S(regions, "regions_token"), regions = new[] { 0 } });
        // Region selection needs the regions token from the latest read; a made-up token is
        // refused.
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "set_model_profile_regions", profile_id = second, regions_token = "stale", regions = new[] { 0 } }));
    }

    [Fact]
    public void DatumPlanesAndSketchSupport()
    {
        var (body, ids) = _m.Body();
        var planes = _m.Read(body, new { include_document_datum_planes = true }).GetProperty("datum_planes");
        // The first listed document plane serves as the base for the offset planes below.
        var xy = planes[0];
        _m.Ok(body, new { type = "add_model_datum_plane", base_id = S(xy, "datum_id"), datum_token = S(xy, "datum_token"), offset = 20 });
        // The new datum plane is the last node of the body.
        var datum = S(_m.Nodes(body)[^1], "mc_id");
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "add_model_datum_plane", base_id = S(xy, "datum_id"), datum_token = "stale", offset = 20 }));

        var revision = _m.Read(body, new { model_datum_plane_revision_ids = new[] { datum } }).GetProperty("datum_plane_revisions")[0];
        _m.Ok(body, new { type = "set_model_datum_plane_offset", datum_id = datum, revision_token = S(revision, "revision_token"), offset = 30 });
        Assert.Contains("30", _m.Read(body, new { model_datum_plane_ids = new[] { datum } }).GetProperty("datum_planes")[0].ToString());
        // The revision token was used by the offset write; a fresh read is needed before the face
        // write below.
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "set_model_datum_plane_offset", datum_id = datum, revision_token = S(revision, "revision_token"), offset = 40 }));

        var faces = _m.Faces(body);
        // The top face is the face whose plane origin sits at z = 10.
        var top = faces.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").GetProperty("origin")[2].GetDouble() == 10);
        revision = _m.Read(body, new { model_datum_plane_revision_ids = new[] { datum } }).GetProperty("datum_plane_revisions")[0];
        _m.Ok(body, new { type = "set_model_datum_plane_face", datum_id = datum, revision_token = S(revision, "revision_token"), face_id = S(top, "model_face_id"), face_token = S(faces, "face_token") });
        // The read is expected to contain 40, which matches the top face height of 10 plus the
        // offset of 30 kept from the earlier write.
        Assert.Contains("40", _m.Read(body, new { model_datum_plane_ids = new[] { datum } }).GetProperty("datum_planes")[0].ToString());
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "set_model_datum_plane_face", datum_id = datum, revision_token = "stale", face_id = S(top, "model_face_id"), face_token = S(faces, "face_token") }));

        // A sketch may rest only on a support made before it: the base sketch is refused, a later one moves onto the plane.
        var plane = _m.Read(body, new { model_datum_plane_ids = new[] { datum } }).GetProperty("datum_planes")[0];
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "set_model_sketch_support", sketch_id = S(ids, "sketch_id"), kind = "workplane", id = datum, token = S(plane, "datum_token"), flip = false, geometry = "preserve" }));
        // A work plane offset from the origin XY plane carries it too.
        _m.Ok(body, new { type = "add_model_datum_plane", base_id = S(xy, "datum_id"), datum_token = S(xy, "datum_token"), offset = 60 });
        // A second plane, offset 60 from the base plane, is made before the new extrusion, so it
        // can act as that extrusion sketch's support.
        datum = S(_m.Nodes(body)[^1], "mc_id");
        _m.Ok(body, new { type = "add_model_feature", expected_last_item_id = _m.Last(body), extrusion = Extrusion(Rect(0, 0, 5, 5), 5, XY(60)) });
        // As in the edge test, the added extrusion's sketch sits three nodes from the end.
        var sketch = S(_m.Nodes(body)[^3], "mc_id");
        plane = _m.Read(body, new { model_datum_plane_ids = new[] { datum } }).GetProperty("datum_planes")[0];
        _m.Ok(body, new { type = "set_model_sketch_support", sketch_id = sketch, kind = "workplane", id = datum, token = S(plane, "datum_token"), flip = false, geometry = "preserve" });
        Assert.Equal(datum, Sketch(body, sketch).GetProperty("support_id").GetString());
    }

    [Fact]
    public void SketchConstraintsAddSetAndDelete()
    {
        var (body, ids) = _m.Body();
        var sketch = S(ids, "sketch_id");
        // The first element of the base profile gives the length constraint a real sketch element
        // to measure.
        var element = _m.Node(body, S(ids, "profile_id")).GetProperty("parameters").GetProperty("element_ids")[0].GetString();
        string Read() => _m.Read(body, new { model_object_id = sketch }, "inspect_sketch_constraints").ToString();
        // Reads the sketch's binding token again on each call, so each constraint write carries
        // the token that is current at that moment.
        string Binding() => _m.Read(body, new { model_sketch_ids = new[] { sketch } }).GetProperty("document_sketches")[0].GetProperty("native_inputs").GetProperty("binding_token").GetString()!;
        _m.Ok(body, new { type = "add_sketch_constraints", sketch_id = sketch, expected_binding_token = Binding(), constraints = new[] { new { kind = "length", first = element, value = 20.0 } } });
        var read = _m.Read(body, new { model_object_id = sketch }, "inspect_sketch_constraints");
        var constraint = read.GetProperty("constraints")[0];
        var id = S(constraint, "mc_id");
        Assert.Equal(20, constraint.GetProperty("parameter_value").GetDouble());
        // A constraint naming an element that is not in the sketch is refused as INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", _m.Refused(body, new { type = "add_sketch_constraints", sketch_id = sketch, expected_binding_token = Binding(), constraints = new[] { new { kind = "length", first = "1:~999", value = 20.0 } } }));

        var parameter = _m.Read(body, new { model_sketch_ids = new[] { sketch }, sketch_constraint_parameter_ids = new[] { id } }).GetProperty("sketch_constraint_parameter_edits")[0];
        Assert.True(parameter.GetProperty("available").GetBoolean(), parameter.ToString());
        // The write carries both the parameter token and the variable id from the edit read, and
        // both are checked as preconditions.
        _m.Ok(body, new { type = "set_sketch_constraint_parameter", sketch_id = sketch, constraint_id = id, value = 25, expected_parameter_token = S(parameter, "parameter_token"), expected_variable_id = S(parameter, "variable_id") });
        Assert.Contains("25", Read());
        // Both values are reused from before the change to 25, so setting 30 with them is refused.
        Assert.Equal("PRECONDITION_FAILED", _m.Refused(body, new { type = "set_sketch_constraint_parameter", sketch_id = sketch, constraint_id = id, value = 30, expected_parameter_token = S(parameter, "parameter_token"), expected_variable_id = S(parameter, "variable_id") }));

        _m.Ok(body, new { type = "delete_sketch_constraints", sketch_id = sketch, constraint_ids = new[] { id } });
        Assert.Empty(_m.Read(body, new { model_object_id = sketch }, "inspect_sketch_constraints").GetProperty("constraints").EnumerateArray());
        // Deleting the same constraint a second time finds nothing, so the answer is
        // OBJECT_NOT_FOUND.
        Assert.Equal("OBJECT_NOT_FOUND", _m.Refused(body, new { type = "delete_sketch_constraints", sketch_id = sketch, constraint_ids = new[] { id } }));
    }

    [Fact]
    public void UserVariablesParameterNamesAndModelParameters()
    {
        var (body, ids) = _m.Body();
        var distance = S(ids, "distance_variable_id");
        var faces = _m.Faces(body);
        var top = faces.GetProperty("faces").EnumerateArray().First(f => f.GetProperty("plane").GetProperty("origin")[2].GetDouble() == 10);
        // Adds a through hole of diameter 4 at x 10, y 5 on the top face, so that later height
        // changes also reshape the hole.
        _m.Ok(body, new { type = "add_model_hole", expected_last_item_id = _m.Last(body), definition = new { face_token = S(faces, "face_token"), face_id = S(top, "model_face_id"), center = new[] { 10.0, 5, 10 }, diameter = 4, through = true, seat = "none", flat_bottom = true } });
        _m.Ok(body, new { type = "create_model_user_variable", name = "w", expression = "12" });
        var w = _m.Variables(body).EnumerateArray().Single(v => S(v, "name") == "w");
        // expected_expression guards the update: 12 matches the current text, so the value becomes
        // 14.
        _m.Ok(body, new { type = "set_model_user_variable", variable_id = S(w, "mc_id"), expression = "14", expected_expression = "12" });
        Assert.Equal(14, Variable(body, S(w, "mc_id")).GetProperty("value").GetDouble());
        // The expression is now 14, so an update that still expects 12 is refused as
        // STALE_PARAMETER.
        Assert.Equal("STALE_PARAMETER", _m.Refused(body, new { type = "set_model_user_variable", variable_id = S(w, "mc_id"), expression = "16", expected_expression = "12" }));

        _m.Ok(body, new { type = "rename_model_parameter", variable_id = distance, name = "depth" });
        Assert.Equal("depth", S(Variable(body, distance), "name"));
        // The name w already belongs to the user variable, so renaming the parameter to w
        // conflicts.
        Assert.Equal("NAME_CONFLICT", _m.Refused(body, new { type = "rename_model_parameter", variable_id = distance, name = "w" }));

        // Calls the bridge directly, because both success and error answers are read from the same
        // returned object.
        JsonElement Parameter(object args) => _m.Bridge.Write("set_model_parameter", args);
        var plain = Parameter(new { handle = body, parameter_id = distance, value = 15.0 });
        Assert.True(plain.GetProperty("success").GetBoolean(), plain.ToString());
        Assert.Equal(15, Variable(body, distance).GetProperty("value").GetDouble());
        // The through hole follows the top face up.
        Assert.Equal(15, _m.Solid(body).GetProperty("bounds").GetProperty("max")[2].GetDouble());
        // Setting the height to 15 gives a 200-unit base area times 15, minus the through hole's
        // π·2² = 4π times 15.
        Near(200 * 15 - Math.PI * 4 * 15, _m.Volume(body));
        // w was set to 14, so w*2 gives 28. The plan write still guards on the current expression
        // text, 15.
        var plan = Parameter(new { handle = body, parameter_id = distance, expression = "w*2", uses_expression_plan = true, expected_expression = "15" });
        Assert.True(plan.GetProperty("success").GetBoolean(), plan.ToString());
        Assert.Equal(28, Variable(body, distance).GetProperty("value").GetDouble());
        // depth is this parameter's own new name, so the expression would refer to itself and is
        // refused.
        Assert.Equal("INVALID_ARGUMENT", Parameter(new { handle = body, parameter_id = distance, expression = "depth+1", uses_expression_plan = true }).GetProperty("error").GetProperty("code").GetString());

        var (other, otherIds) = _m.Body(Extrusion(Rect(50, 0, 60, 10)));
        // The distance parameter becomes 20 in the first body, and the other body's parameter
        // reads depth/2 = 10. One write covers both scope handles.
        var multi = Parameter(new { scope_handles = new[] { body, other }, expressions = new[] { new { parameter_id = distance, expression = "20" }, new { parameter_id = S(otherIds, "distance_variable_id"), expression = "depth/2" } } });
        Assert.True(multi.GetProperty("success").GetBoolean(), multi.ToString());
        Assert.Equal(10, Variable(other, S(otherIds, "distance_variable_id")).GetProperty("value").GetDouble());
        // Each body lists its own parameters and the user variables made on it.
        Assert.DoesNotContain(_m.Variables(body).EnumerateArray(), v => S(v, "mc_id") == S(otherIds, "distance_variable_id"));
        Assert.DoesNotContain(_m.Variables(other).EnumerateArray(), v => S(v, "mc_id") == distance || S(v, "name") == "w");
        // Naming the other body's parameter while only the first body is in scope is refused as
        // OUT_OF_SCOPE.
        Assert.Equal("OUT_OF_SCOPE", Parameter(new { scope_handles = new[] { body }, expressions = new[] { new { parameter_id = S(otherIds, "distance_variable_id"), expression = "5" } } }).GetProperty("error").GetProperty("code").GetString());

        // By this point the distance parameter holds 20 rather than w*2, so no expression still
        // names w when w is deleted.
        _m.Ok(body, new { type = "delete_model_user_variable", variable_id = S(w, "mc_id") });
        Assert.DoesNotContain(_m.Variables(body).EnumerateArray(), v => S(v, "name") == "w");
    }
}
