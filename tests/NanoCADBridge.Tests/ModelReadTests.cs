/*
 * Checks the read operations of a Bridge on a 10 x 5 box, 3 tall, made by create_entities. The
 * reads covered are the history and feature-deletion checks, the sketch constraints and model
 * variables after an add_sketch_constraints write, the constraint network that the Multicad API
 * puts on plain lines, and the solid topology snapshot. Ids from the creation receipt are matched
 * against what each read returns. Each test ends by checking the error codes for a missing handle,
 * a Paper-space entity, a wrong entity type or a duplicated handle.
 */
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>The model reads of the started bridge on bodies made by create_entities' model_extrusion.</summary>
public sealed class ModelReadTests : IDisposable
{
    /// <summary>
    /// A new bridge for each test, since xUnit makes a new instance of the class per test.
    /// </summary>
    readonly Bridge _bridge = new();
    public void Dispose() => _bridge.Dispose();

    static object P(double x, double y, double z) => new { x, y, z };
    /// <summary>
    /// Collects one string property of every element in array order, and throws if any element
    /// lacks it.
    /// </summary>
    static string[] Texts(JsonElement array, string name) => array.EnumerateArray().Select(e => e.GetProperty(name).GetString()!).ToArray();

    /// <summary>A 10 x 5 rectangle on World XY extruded by 3; returns the body's handle and the receipt's ids.</summary>
    (string Handle, JsonElement Report) Extrusion()
    {
        // Four vertices in order from the origin, giving four sides, an area of 50 and a volume of
        // 150.
        var rectangle = new[] { new { x = 0.0, y = 0.0 }, new { x = 10.0, y = 0.0 }, new { x = 10.0, y = 5.0 }, new { x = 0.0, y = 5.0 } };
        // No taper or direction is given, so the body gets whatever the writer defaults to. The
        // taper variable is read further below.
        var result = _bridge.Write("create_entities", new { entities = new[] { new { type = "model_extrusion", profile = new { kind = "polygon", vertices = rectangle }, plane = new { origin = P(0, 0, 0), x_axis = P(1, 0, 0), y_axis = P(0, 1, 0) }, distance = 3.0 } } });
        var data = result.GetProperty("data");
        return (data.GetProperty("created")[0].GetProperty("handle").GetString()!, data.GetProperty("reports")[0]);
    }

    /// <summary>A line in Paper space: an entity that is not top-level in Model space.</summary>
    string PaperLine()
    {
        // Model space is the usual target for the other reads. This line goes to Paper space on
        // purpose.
        var db = _bridge.Drawing.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var paper = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.PaperSpace], OpenMode.ForWrite);
        var id = paper.AppendEntity(new Line(Point3d.Origin, new Point3d(1, 0, 0)));
        // Without Commit, the appended line would be rolled back when the transaction is disposed.
        tr.Commit();
        return id.Handle.ToString();
    }

    [Fact]
    public void InspectModelHistoryReadsNodesAndFeatureDeletions()
    {
        var (body, report) = Extrusion();
        var history = _bridge.Send("inspect_model_history", new { handles = new[] { body } });
        Assert.Empty(history.GetProperty("warnings").EnumerateArray());
        var item = history.GetProperty("data").GetProperty("items")[0];
        Assert.True(item.GetProperty("complete").GetBoolean());
        var nodes = item.GetProperty("nodes");
        // The nodes come in build order, sketch then profile then extrusion, and carry the
        // receipt's ids.
        Assert.Equal([report.GetProperty("sketch_id").GetString()!, report.GetProperty("profile_id").GetString()!, report.GetProperty("feature_id").GetString()!], Texts(nodes, "mc_id"));
        Assert.Equal(["Multicad.Mc3D.PlanarSketch", "Multicad.Mc3D.SketchProfile", "Multicad.Mc3D.ExtrudeFeature"], Texts(nodes, "runtime_type"));
        Assert.Equal(["Ok", "Ok", "Ok"], Texts(nodes, "status"));
        // The extrusion depends only on the profile, not directly on the sketch.
        Assert.Equal([report.GetProperty("profile_id").GetString()], nodes[2].GetProperty("dependencies").EnumerateArray().Select(d => d.GetString()));
        var extrusion = nodes[2].GetProperty("parameters");
        Assert.Equal(3, extrusion.GetProperty("distance").GetDouble(), 9);
        Assert.Equal(report.GetProperty("distance_variable_id").GetString(), extrusion.GetProperty("distance_variable_id").GetString());
        // The sketch holds one element per rectangle side: 4.
        Assert.Equal(4, nodes[0].GetProperty("parameters").GetProperty("element_count").GetInt32());

        var feature = report.GetProperty("feature_id").GetString();
        var deletion = _bridge.Data("inspect_model_history", new { handles = new[] { body }, model_feature_deletion_ids = new[] { feature } }).GetProperty("feature_deletions")[0];
        Assert.Equal(feature, deletion.GetProperty("feature_id").GetString());
        // The only feature of a new body can be deleted. Its token is 64 characters long.
        Assert.True(deletion.GetProperty("eligible").GetBoolean());
        Assert.Equal(64, deletion.GetProperty("deletion_token").GetString()!.Length);

        // With no handles at all, the call is an invalid argument.
        Assert.Equal("INVALID_ARGUMENT", _bridge.Error("inspect_model_history"));
        // "FFFF" is a handle that no object in the drawing has.
        Assert.Equal("OBJECT_NOT_FOUND", _bridge.Error("inspect_model_history", new { handles = new[] { "FFFF" } }));
        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("inspect_model_history", new { handles = new[] { PaperLine() } }));
        // A plain Model-space line is in scope but is not a modelled body.
        Assert.Equal("UNSUPPORTED_ENTITY_TYPE", _bridge.Error("inspect_model_history", new { handles = new[] { _bridge.Drawing.Line().Handle.ToString() } }));
    }

    [Fact]
    public void SketchConstraintsAndVariablesReadWhatAddSketchConstraintsWrote()
    {
        var (body, report) = Extrusion();
        var sketch = report.GetProperty("sketch_id").GetString()!;
        // The sketch's native inputs list its members and a binding token. The write below has to
        // echo that token back.
        var inputs = _bridge.Data("inspect_model_history", new { handles = new[] { body }, model_sketch_ids = new[] { sketch } }).GetProperty("document_sketches")[0].GetProperty("native_inputs");
        var (bottom, right) = (inputs.GetProperty("members")[0].GetProperty("member_id").GetString(), inputs.GetProperty("members")[1].GetProperty("member_id").GetString());
        // The right edge's length is set after the bottom's moved its start; the solve turns it upright again.
        var added = _bridge.Write("modify_entities", new { operations = new[] { new { type = "add_sketch_constraints", handles = new[] { body }, sketch_id = sketch, expected_binding_token = inputs.GetProperty("binding_token").GetString(),
            constraints = new object[] { new { kind = "horizontal", first = bottom }, new { kind = "perpendicular", first = bottom, second = right }, new { kind = "length", first = bottom, value = 8.0 }, new { kind = "length", first = right, value = 4.0 } } } } });
        Assert.True(added.GetProperty("success").GetBoolean(), added.ToString());
        // A history edit changes the body, so the drawing's revision moves on.
        Assert.NotEqual(added.GetProperty("context").GetProperty("revision").GetString(), _bridge.Document.GetProperty("revision").GetString());

        var constraints = _bridge.Data("inspect_sketch_constraints", new { handles = new[] { body }, model_object_id = sketch });
        Assert.Equal(sketch, constraints.GetProperty("scope_id").GetString());
        var rows = constraints.GetProperty("constraints");
        // Each row's type is the native constraint type: geometric constraints and two linear
        // dimensions.
        Assert.Equal(["GeomHorizontal", "GeomPerpendicular", "DimLinear", "DimLinear"], Texts(rows, "type"));
        Assert.Equal(bottom, rows[0].GetProperty("first").GetProperty("object_id").GetString());
        Assert.Equal(8, rows[2].GetProperty("parameter_value").GetDouble(), 9);
        // The bottom side now runs 8 from the origin, so the right side stands at x 8 and runs 4
        // upward: (8,0,0) to (8,4,0).
        Assert.Equal([8, 0, 0, 8, 4, 0], new[] { "first", "second" }.SelectMany(end => rows[3].GetProperty(end).GetProperty("point").EnumerateArray().Select(v => Math.Round(v.GetDouble(), 9))));
        var variable = rows[2].GetProperty("variable_id").GetString();

        var variables = _bridge.Data("get_model_variables", new { handles = new[] { body } }).GetProperty("variables");
        var distance = variables.EnumerateArray().Single(v => v.GetProperty("mc_id").GetString() == report.GetProperty("distance_variable_id").GetString());
        // The extrusion's distance is a variable of 3, hosted by the feature node.
        Assert.Equal((3.0, "FeatureParameter", report.GetProperty("feature_id").GetString()), (distance.GetProperty("value").GetDouble(), distance.GetProperty("type").GetString(), distance.GetProperty("host_object_id").GetString()));
        var dimension = variables.EnumerateArray().Single(v => v.GetProperty("mc_id").GetString() == variable);
        // The length-8 dimension owns a variable in millimeters that is tied back to both its
        // sketch and its constraint row.
        Assert.Equal(("Millimeters", "sketch_dimension", sketch, rows[2].GetProperty("mc_id").GetString()),
            (dimension.GetProperty("value_unit").GetString(), dimension.GetProperty("owner_kind").GetString(), dimension.GetProperty("sketch_id").GetString(), dimension.GetProperty("constraint_id").GetString()));
        // A taper-angle variable exists even though no taper was given, and it is measured in
        // degrees.
        Assert.Equal("degrees", variables.EnumerateArray().Single(v => v.GetProperty("control_kind").GetString() == "extrusion_taper_angle").GetProperty("value_unit").GetString());

        // Adding "0" to the feature id yields an id outside this body, so it is out of scope. The
        // unchanged id exists but is not a sketch.
        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("inspect_sketch_constraints", new { handles = new[] { body }, model_object_id = report.GetProperty("feature_id").GetString() + "0" }));
        Assert.Equal("UNSUPPORTED_ENTITY_TYPE", _bridge.Error("inspect_sketch_constraints", new { handles = new[] { body }, model_object_id = report.GetProperty("feature_id").GetString() }));
        Assert.Equal("OBJECT_NOT_FOUND", _bridge.Error("get_model_variables", new { handles = new[] { "FFFF" } }));
        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("get_model_variables", new { handles = new[] { PaperLine() } }));
    }

    /// <summary>
    /// Describes one side of a drawing constraint: the object, a segment index, a point on the
    /// object and a subentity.
    /// </summary>
    sealed record Ref(McObjectId ObjectId, int PolylineSegmentIndex, Multicad.Geometry.Point3d PointRefOnObject, McObjectId SubentId) : IConstraintObjectInfo;

    [Fact]
    public void InspectConstraintsReadsTheDrawingNetworkOfTheSelection()
    {
        // Line b lies at y 5, from x 0 to 10. Line c is left without constraints.
        var (a, b, c) = (_bridge.Drawing.Line(), _bridge.Drawing.Append(new Line(new Point3d(0, 5, 0), new Point3d(10, 5, 0)))[0], _bridge.Drawing.Line(20));
        // The user constrains two lines in the drawing: parallel, and a fixed length on the first.
        var sheet = McDocumentsManager.GetActiveSheet()!;
        // Turns a Teigha id into a Multicad id through its handle value and the active document.
        McObjectId Mc(ObjectId id) => McObjectId.FromHandle(id.Handle.Value, McDocument.ActiveDocument!.ID);
        // Refers to the whole line: segment -1, a point with every coordinate NaN and no
        // subentity.
        Ref Whole(ObjectId id) => new(Mc(id), -1, new(double.NaN, double.NaN, double.NaN), McObjectId.Null);
        // The constraints manager works on the active sheet in the ACAD net type, on the World XY
        // plane, and is disposed before the reads.
        using (var manager = sheet.Get2dConstraintsManager(Constraint2dNetType.ACAD, sheet.ID, new Plane(Point3d.Origin, Vector3d.ZAxis))!)
        {
            manager.AddConstraint(new ConstraintInfo { Type = ConstraintType.GeomParallel, FirstObject = Whole(a), SecondObject = Whole(b) }, true);
            // A linear dimension of 10 between b's two endpoints, (0,5,0) and (10,5,0).
            manager.AddConstraint(new ConstraintInfo { Type = ConstraintType.DimLinear, FirstObject = new Ref(Mc(b), -1, new(0, 5, 0), McObjectId.Null), SecondObject = new Ref(Mc(b), -1, new(10, 5, 0), McObjectId.Null), Param = 10 }, true);
        }
        var read = _bridge.Data("inspect_constraints", new { handles = new[] { a.Handle.ToString() }, include_variables = true });
        var row = read.GetProperty("constraints").EnumerateArray().Single();
        Assert.Equal("GeomParallel", row.GetProperty("type").GetString());
        // Reading a finds only the parallel constraint, whose second side points back at b by
        // handle.
        Assert.Equal(b.Handle.ToString(), row.GetProperty("second").GetProperty("source_ref").GetProperty("handle").GetString());
        var both = _bridge.Data("inspect_constraints", new { handles = new[] { b.Handle.ToString() } }).GetProperty("constraints");
        // b takes part in both constraints, so both come back.
        Assert.Equal(2, both.GetArrayLength());
        Assert.Equal(10, both.EnumerateArray().Single(r => r.GetProperty("type").GetString() == "DimLinear").GetProperty("parameter_value").GetDouble(), 9);
        Assert.Empty(_bridge.Data("inspect_constraints", new { handles = new[] { c.Handle.ToString() } }).GetProperty("constraints").EnumerateArray());

        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("inspect_constraints", new { handles = new[] { PaperLine() } }));
        Assert.Equal("OBJECT_NOT_FOUND", _bridge.Error("inspect_constraints", new { handles = new[] { "FFFF" } }));
        // The same handle given once in upper case and once in lower case is refused as an invalid
        // argument.
        Assert.Equal("INVALID_ARGUMENT", _bridge.Error("inspect_constraints", new { handles = new[] { a.Handle.ToString(), a.Handle.ToString().ToLowerInvariant() } }));
    }

    [Fact]
    public void InspectSolidTopologyReadsFacesEdgesAndNativeModelSubentities()
    {
        var (body, report) = Extrusion();
        var topology = _bridge.Data("inspect_solid_topology", new { handles = new[] { body } });
        // The box has 6 faces and 12 edges. Only its 4 vertical edges change z from start to end.
        Assert.Equal(6, topology.GetProperty("faces").GetArrayLength());
        var edges = topology.GetProperty("edges").EnumerateArray().ToArray();
        Assert.Equal(12, edges.Length);
        Assert.Equal(4, edges.Count(e => e.GetProperty("start_vertex")[2].GetDouble() != e.GetProperty("end_vertex")[2].GetDouble()));
        Assert.Equal(64, topology.GetProperty("snapshot_token").GetString()!.Length);
        // Native faces come back only when asked for.
        Assert.False(topology.TryGetProperty("native_model_faces", out _));

        var native = _bridge.Data("inspect_solid_topology", new { handles = new[] { body }, include_native_model_faces = true, include_native_model_edges = true });
        // Asking for native faces and edges does not change the snapshot token.
        Assert.Equal(topology.GetProperty("snapshot_token").GetString(), native.GetProperty("snapshot_token").GetString());
        var faces = native.GetProperty("native_model_faces");
        Assert.Equal(report.GetProperty("body_id").GetString(), faces.GetProperty("body_mc_id").GetString());
        Assert.Equal(6, faces.GetProperty("faces").GetArrayLength());
        // The top face sits at z 3, with its normal along +Z.
        Assert.Contains(faces.GetProperty("faces").EnumerateArray(), f => f.GetProperty("plane").GetProperty("origin")[2].GetDouble() == 3 && f.GetProperty("plane").GetProperty("normal")[2].GetDouble() == 1);
        var nativeEdges = native.GetProperty("native_model_edges").GetProperty("edges");
        Assert.Equal(12, nativeEdges.GetArrayLength());
        // Two rectangles with a perimeter of 30 each, plus four vertical edges of 3: 72.
        Assert.Equal(2 * (10 + 5) * 2 + 4 * 3, nativeEdges.EnumerateArray().Sum(e => e.GetProperty("length").GetDouble()), 9);

        Assert.Equal("OBJECT_NOT_FOUND", _bridge.Error("inspect_solid_topology", new { handles = new[] { "FFFF" } }));
        // A plain line has no solid topology, so it is out of scope.
        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("inspect_solid_topology", new { handles = new[] { _bridge.Drawing.Line().Handle.ToString() } }));
    }
}
