/*
 * Runs each edit kind of the bridge's modify_entities and modify_structure writers against the
 * bridge's drawing. Each test makes one edit that must succeed, then checks the result through the
 * bridge's read tools or straight from the database, and then sends one bad request and checks its
 * error code. The helpers build anonymous request objects, unwrap the success/error envelope, and
 * pull geometry, block members and table names out of the JSON replies. The last tests cover
 * mixing edit kinds in one request, locked layers, replay of a repeated operation_id, and building
 * a block from a reference that carries attributes.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>Each drawing edit writer runs one edit through the started bridge's dispatch, and refuses one mistake.</summary>
public sealed class DrawingEditTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for every test, so every test gets its own Bridge, which is
    /// released by Dispose.
    /// </summary>
    readonly Bridge _bridge = new();
    public void Dispose() => _bridge.Dispose();
    Database Db => _bridge.Drawing.Database;

    /// <summary>
    /// Requests address objects by their handle string, not by ObjectId.
    /// </summary>
    static string H(ObjectId id) => id.Handle.ToString();
    /// <summary>
    /// Because of params, a test can send several operations in a single request; the two writers
    /// differ only in the tool name.
    /// </summary>
    JsonElement Modify(params object[] operations) => _bridge.Write("modify_entities", new { operations });
    JsonElement Structure(params object[] operations) => _bridge.Write("modify_structure", new { operations });
    /// <summary>
    /// On failure the whole reply is printed, which shows the error code and message in the test
    /// output.
    /// </summary>
    static JsonElement Ok(JsonElement result) { Assert.True(result.GetProperty("success").GetBoolean(), result.ToString()); return result.GetProperty("data"); }
    /// <summary>
    /// It asserts that the request failed and returns error.code, so a test can compare it with the
    /// expected error name.
    /// </summary>
    static string Code(JsonElement result) { Assert.False(result.GetProperty("success").GetBoolean(), result.ToString()); return result.GetProperty("error").GetProperty("code").GetString()!; }
    /// <summary>
    /// Every call also appends a new line at x = 900 and sends its handle along, but only the first
    /// item, the one asked for, is returned.
    /// </summary>
    JsonElement Item(string handle) => _bridge.Data("inspect_objects", new { handles = new[] { handle, H(_bridge.Drawing.Line(900)) } }).GetProperty("items")[0];
    JsonElement Geometry(ObjectId id) => Item(H(id)).GetProperty("entity").GetProperty("geometry");
    JsonElement[] Nodes(string block) => _bridge.Data("inspect_block", new { block_name = block }).GetProperty("nodes").EnumerateArray().ToArray();
    string[] Names(string section) => _bridge.Data("get_structure", new { section }).GetProperty("items").EnumerateArray().Select(r => r.GetProperty("name").GetString()!).ToArray();
    /// <summary>
    /// Rounds to 9 decimals, then adds 0 so that a rounded -0 becomes +0; for example, -1e-12
    /// rounds to -0 and is returned as 0, so exact array equality holds.
    /// </summary>
    static double[] Xyz(JsonElement point) => point.EnumerateArray().Select(v => Math.Round(v.GetDouble(), 9) + 0).ToArray();
    ObjectId Circle(double x, double r) => _bridge.Drawing.Append(new Circle(new Point3d(x, 0, 0), Vector3d.ZAxis, r))[0];
    /// <summary>
    /// Opens the object read-only in a short transaction that is never committed; the true argument
    /// lets erased objects be read as well.
    /// </summary>
    TValue Get<T, TValue>(ObjectId id, Func<T, TValue> pick) where T : DBObject { using var tr = Db.TransactionManager.StartTransaction(); return pick((T)tr.GetObject(id, OpenMode.ForRead, true)); }

    [Fact]
    public void SetDrawOrder()
    {
        var (a, b, c) = (_bridge.Drawing.Line(), _bridge.Drawing.Line(1), _bridge.Drawing.Line(2));
        // The lines start in the order a, b, c. Moving a to the top gives b, c, a, and putting c
        // below b gives c, b, a, listed from bottom to top.
        Ok(Modify(new { type = "set_draw_order", handles = new[] { H(a) }, position = "top" }, new { type = "set_draw_order", handles = new[] { H(c) }, position = "below", relative_to = H(b) }));
        // No read tells the draw order, so it is read from the drawing.
        var table = Get<BlockTableRecord, ObjectId>(Db.CurrentSpaceId, space => space.DrawOrderTableId);
        Assert.Equal([c, b, a], Get<DrawOrderTable, ObjectId[]>(table, t => t.GetFullDrawOrder(0).ToArray()));
        Assert.Equal("INVALID_ARGUMENT", Code(Modify(new { type = "set_draw_order", handles = new[] { H(a) }, position = "front" })));
    }

    [Fact]
    public void DimensionAssociation()
    {
        var line = _bridge.Drawing.Line();
        // The dimension spans (0,0) to (10,0), the same points as the line's ends, with its text
        // point at (5,5).
        var dimension = _bridge.Drawing.Append(new AlignedDimension(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(5, 5, 0), "", Db.Dimstyle))[0];
        // Reads the dimension's current association_token each time it is called. The writes below
        // pass a token back, and a stale one is refused.
        string Token() => _bridge.Data("inspect_objects", new { handles = new[] { H(dimension) } }).GetProperty("items")[0].GetProperty("entity").GetProperty("geometry").GetProperty("association").GetProperty("association_token").GetString()!;
        // Both extension-line roles bind to the same line, at its start and at its end, so the
        // change reports a single source handle.
        var change = Ok(Modify(new { type = "associate_dimension", handles = new[] { H(dimension) }, association_token = Token(), bindings = new object[] { new { role = "xline1", handle = H(line), snap = "start" }, new { role = "xline2", handle = H(line), snap = "end" } } }))
            .GetProperty("association_changes")[0];
        Assert.Equal([H(line)], change.GetProperty("sources").EnumerateArray().Select(s => s.GetString()));
        // Moving the line's end to x = 20 outside the bridge makes the token from the associate
        // step stale. The update that uses it must fail, while a fresh token succeeds and the
        // measurement follows the line to 20.
        using (var tr = Db.TransactionManager.StartTransaction()) { ((Line)tr.GetObject(line, OpenMode.ForWrite)).EndPoint = new Point3d(20, 0, 0); tr.Commit(); }
        Assert.Equal("DIMENSION_ASSOCIATION_CHANGED", Code(Modify(new { type = "update_dimension_association", handles = new[] { H(dimension) }, association_token = change.GetProperty("association_token").GetString() })));
        change = Ok(Modify(new { type = "update_dimension_association", handles = new[] { H(dimension) }, association_token = Token() })).GetProperty("association_changes")[0];
        Assert.Equal(20, Geometry(dimension).GetProperty("measurement").GetDouble(), 9);
        // Detaching with the newest token must remove every persistent reactor the association
        // left on the line.
        Ok(Modify(new { type = "detach_dimension_association", handles = new[] { H(dimension) }, association_token = change.GetProperty("association_token").GetString() }));
        Assert.Empty(Get<Line, ObjectIdCollection>(line, l => l.GetPersistentReactorIds()));
    }

    /// <summary>An associative hatch bounded by the outer circle; the inner circle lies inside it.</summary>
    (ObjectId Hatch, ObjectId Outer, ObjectId Inner) Hatch()
    {
        // Both circles are centred at (50,0), the outer with radius 5 and the inner with radius 2.
        var (outer, inner) = (Circle(50, 5), Circle(50, 2));
        using var tr = Db.TransactionManager.StartTransaction();
        // Only the outer circle becomes a loop, so the inner circle starts outside the hatch
        // boundary until HatchBoundary adds it.
        var hatch = new Hatch(); var id = ((BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(hatch);
        hatch.Associative = true; hatch.AppendLoop(HatchLoopTypes.External, new ObjectIdCollection([outer])); hatch.EvaluateHatch(true); tr.Commit();
        return (id, outer, inner);
    }

    [Fact]
    public void HatchFill()
    {
        var hatch = Hatch().Hatch;
        // The fill edit goes to the hatch made by Hatch(), and the pattern and scale are read back
        // from its geometry.
        Ok(Modify(new { type = "hatch_fill", handles = new[] { H(hatch) }, pattern_name = "ANSI31", pattern_scale = 2 }));
        var geometry = Geometry(hatch);
        Assert.Equal(("ANSI31", 2.0), (geometry.GetProperty("pattern_name").GetString(), geometry.GetProperty("pattern_scale").GetDouble()));
        // The same hatch, already filled, is sent a pattern name that contains a space, and this
        // is refused as INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", Code(Modify(new { type = "hatch_fill", handles = new[] { H(hatch) }, pattern_name = "ANSI 31" })));
    }

    [Fact]
    public void HatchBoundary()
    {
        var (hatch, outer, inner) = Hatch();
        // With both circles as boundaries the inner one becomes a hole, so the area is 25π − 4π =
        // 21π, which is π·5² − π·2².
        Ok(Modify(new { type = "hatch_boundary", handles = new[] { H(hatch) }, boundary_handles = new[] { H(outer), H(inner) } }));
        var geometry = Geometry(hatch);
        Assert.Equal(2, geometry.GetProperty("associated").GetArrayLength());
        Assert.Equal(Math.PI * 21, geometry.GetProperty("area").GetDouble(), 6);
        // Giving one open line as the whole boundary is refused with UNSUPPORTED_HATCH_BOUNDARY.
        Assert.Equal("UNSUPPORTED_HATCH_BOUNDARY", Code(Modify(new { type = "hatch_boundary", handles = new[] { H(hatch) }, boundary_handles = new[] { H(_bridge.Drawing.Line()) } })));
    }

    [Fact]
    public void HatchAssociationDetach()
    {
        var (hatch, outer, _) = Hatch();
        // Detaching clears the associative flag and the circle's reactors; a second detach on the
        // hatch, no longer associative, fails its precondition.
        Ok(Modify(new { type = "detach_hatch_association", handles = new[] { H(hatch) } }));
        Assert.False(Geometry(hatch).GetProperty("associative").GetBoolean());
        Assert.Empty(Get<Circle, ObjectIdCollection>(outer, c => c.GetPersistentReactorIds()));
        Assert.Equal("PRECONDITION_FAILED", Code(Modify(new { type = "detach_hatch_association", handles = new[] { H(hatch) } })));
    }

    [Fact]
    public void AssociativeHatchCreationBindsItsBoundaryCurves()
    {
        var square = new Polyline();
        // A closed 20×20 square; inserting at NumberOfVertices appends each corner in order.
        foreach (var (x, y) in new[] { (0.0, 0.0), (20.0, 0.0), (20.0, 20.0), (0.0, 20.0) }) square.AddVertexAt(square.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
        square.Closed = true;
        var outer = H(_bridge.Drawing.Append(square)[0]);
        // Three separate lines, (5,5)-(10,5), (10,5)-(10,10) and (10,10) back to (5,5), close a
        // triangle that serves as an island.
        var island = _bridge.Drawing.Append(new Line(new Point3d(5, 5, 0), new Point3d(10, 5, 0)), new Line(new Point3d(10, 5, 0), new Point3d(10, 10, 0)), new Line(new Point3d(5, 5, 0), new Point3d(10, 10, 0))).Select(H).ToArray();
        object Spec(params string[][] boundaries) => new { type = "associative_hatch", boundaries, pattern_name = "ANSI31", pattern_scale = 2, hatch_style = "normal" };
        // Each string array is one boundary: the square as a loop of 1 curve and the triangle as a
        // loop of 3, so 4 curves end up associated.
        var hatch = _bridge.Create(Spec([outer], island))[0];
        var geometry = Item(hatch).GetProperty("entity").GetProperty("geometry");
        Assert.Equal(4, geometry.GetProperty("associated").GetArrayLength());
        Assert.Equal([1, 3], geometry.GetProperty("loops").EnumerateArray().Select(l => l.GetProperty("curves").GetArrayLength()));
        // Only the first two triangle lines are given, which leaves the loop open, and creation is
        // refused.
        Assert.Equal("UNSUPPORTED_HATCH_BOUNDARY", Code(_bridge.Write("create_entities", new { entities = new[] { Spec(island[..2]) } })));
    }

    [Fact]
    public void TextFormat()
    {
        // The text starts at (1,2), and after justification its alignment point is expected to be
        // that same point.
        var text = _bridge.Drawing.Append(new DBText { TextString = "abc", Height = 2.5, Position = new Point3d(1, 2, 0) })[0];
        var data = Ok(Modify(new { type = "text_format", handles = new[] { H(text) }, width_factor = 0.8, justify = "top_right" }));
        // The summary lists the changed fields joined by commas, in the order the request gave
        // them.
        Assert.Equal("width_factor,justify", data.GetProperty("text_format_changes")[0].GetProperty("change").GetString());
        var geometry = Geometry(text);
        // top_right is expected to show up as the horizontal mode TextRight and the vertical mode
        // TextTop.
        Assert.Equal((0.8, "TextRight", "TextTop"), (geometry.GetProperty("width_factor").GetDouble(), geometry.GetProperty("horizontal_mode").GetString(), geometry.GetProperty("vertical_mode").GetString()));
        Assert.Equal([1.0, 2, 0], Xyz(geometry.GetProperty("alignment_point")));
        Assert.Equal("INVALID_ARGUMENT", Code(Modify(new { type = "text_format", handles = new[] { H(text) }, justify = "sideways" })));
    }

    /// <summary>
    /// Makes a 2×3 array with rows 10 apart and columns 20 apart, and returns the handle of the
    /// array that was created.
    /// </summary>
    string Array(ObjectId source) => Ok(Modify(new { type = "associative_array", handles = new[] { H(source) }, rows = 2, columns = 3, row_spacing = 10, column_spacing = 20 }))
        .GetProperty("created")[0].GetProperty("handle").GetString()!;

    [Fact]
    public void AssociativeArray()
    {
        var line = _bridge.Drawing.Line();
        var array = Array(line);
        // The source line is consumed, and inspecting its handle now reports OBJECT_ERASED.
        Assert.Equal("OBJECT_ERASED", Item(H(line)).GetProperty("error").GetProperty("code").GetString());
        // Sending the array itself back lays it out again as one row of four; a column spacing of
        // 20 puts the pieces at x = 0, 20, 40 and 60.
        Ok(Modify(new { type = "associative_array", handles = new[] { array }, rows = 1, columns = 4, column_spacing = 20 }));
        Assert.Equal([(0.0, 0.0), (20, 0), (40, 0), (60, 0)], Explode(array));
        // With no spacing given, a four-column array of a new line is refused as
        // DEGENERATE_GEOMETRY.
        Assert.Equal("DEGENERATE_GEOMETRY", Code(Modify(new { type = "associative_array", handles = new[] { H(_bridge.Drawing.Line()) }, rows = 1, columns = 4 })));
    }

    /// <summary>Explodes an array and returns where its pieces start, in order.</summary>
    (double, double)[] Explode(string array)
    {
        // Each created piece is read back and reduced to the x,y of its bounding-box minimum, and
        // the sort makes the result independent of the order the pieces were created in.
        var pieces = Ok(Modify(new { type = "native_explode", handles = new[] { array } })).GetProperty("created").EnumerateArray().Select(p => p.GetProperty("handle").GetString()!);
        return pieces.Select(p => Xyz(Item(p).GetProperty("entity").GetProperty("overrides").GetProperty("bounds").GetProperty("min"))).Select(p => (p[0], p[1])).Order().ToArray();
    }

    [Fact]
    public void NativeExplode()
    {
        // The 2×3 array of a 10-long line at the origin explodes into six lines starting at x = 0,
        // 20, 40 and y = 0, 10.
        Assert.Equal([(0.0, 0.0), (0, 10), (20, 0), (20, 10), (40, 0), (40, 10)], Explode(Array(_bridge.Drawing.Line())));
        // A plain circle is not an array, and exploding it is refused as UNSUPPORTED_ENTITY_TYPE.
        Assert.Equal("UNSUPPORTED_ENTITY_TYPE", Code(Modify(new { type = "native_explode", handles = new[] { H(Circle(0, 1)) } })));
    }

    [Fact]
    public void SolidImprint()
    {
        // CreateBox centres the 10×10×10 box on the origin, so the circle at z = 5 lies on its top
        // face, and imprinting must leave the volume at 1000.
        var box = new Solid3d(); box.CreateBox(10, 10, 10);
        var solid = _bridge.Drawing.Append(box)[0];
        var data = Ok(Modify(new { type = "solid_imprint", handles = new[] { H(solid) }, source = H(_bridge.Drawing.Append(new Circle(new Point3d(0, 0, 5), Vector3d.ZAxis, 2))[0]) }));
        Assert.Equal(H(solid), data.GetProperty("imprint_changes")[0].GetProperty("target").GetProperty("handle").GetString());
        Assert.Equal(1000, Geometry(solid).GetProperty("volume").GetDouble(), 6);
        // A circle centred at (50,0) does not touch the box and is refused as INVALID_GEOMETRY.
        Assert.Equal("INVALID_GEOMETRY", Code(Modify(new { type = "solid_imprint", handles = new[] { H(solid) }, source = H(Circle(50, 2)) })));
    }

    [Fact]
    public void DrawingCircle()
    {
        var circle = Circle(0, 5);
        Ok(Modify(new { type = "drawing_circle", handles = new[] { H(circle) }, radius = 7, center = new { x = 1, y = 2, z = 0 } }));
        var geometry = Geometry(circle);
        // CircleComparer lets the radius differ by floating error, while the rounded center must
        // match exactly.
        Assert.Equal((7.0, new[] { 1.0, 2, 0 }), (geometry.GetProperty("radius").GetDouble(), Xyz(geometry.GetProperty("center"))), new CircleComparer());
        Assert.Equal("UNSUPPORTED_ENTITY_TYPE", Code(Modify(new { type = "drawing_circle", handles = new[] { H(_bridge.Drawing.Line()) }, radius = 7 })));
    }

    sealed class CircleComparer : IEqualityComparer<(double, double[])>
    {
        /// <summary>
        /// The radius must agree within 1e-9, and the center coordinates must be equal element by
        /// element.
        /// </summary>
        public bool Equals((double, double[]) a, (double, double[]) b) => Math.Abs(a.Item1 - b.Item1) < 1e-9 && a.Item2.SequenceEqual(b.Item2);
        /// <summary>
        /// A constant hash sends every comparison on to Equals, which is all that Assert.Equal
        /// needs here.
        /// </summary>
        public int GetHashCode((double, double[]) value) => 0;
    }

    [Fact]
    public void DrawingProfile()
    {
        // A two-vertex profile with bulge 1 on its first segment; after the edit, every new vertex
        // is expected to have bulge 0.
        var polyline = new Polyline(); polyline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); polyline.AddVertexAt(1, new Point2d(10, 0), 1, 0, 0);
        var profile = _bridge.Drawing.Append(polyline)[0];
        // The three closed points are expected to replace the original two vertices.
        Ok(Modify(new { type = "drawing_profile", handles = new[] { H(profile) }, points = new[] { new { x = 0, y = 0, z = 0 }, new { x = 5, y = 0, z = 0 }, new { x = 5, y = 5, z = 0 } }, closed = true }));
        var geometry = Geometry(profile);
        Assert.True(geometry.GetProperty("closed").GetBoolean());
        Assert.Equal([(0.0, 0.0), (5, 0), (5, 5)], geometry.GetProperty("vertices").EnumerateArray().Select(v => (v.GetProperty("point")[0].GetDouble(), v.GetProperty("point")[1].GetDouble())));
        Assert.All(geometry.GetProperty("vertices").EnumerateArray(), v => Assert.Equal(0, v.GetProperty("bulge").GetDouble()));
        // The first point has z = 0 and the second z = 1; this mix is refused as INVALID_GEOMETRY.
        Assert.Equal("INVALID_GEOMETRY", Code(Modify(new { type = "drawing_profile", handles = new[] { H(profile) }, points = new[] { new { x = 0, y = 0, z = 0 }, new { x = 5, y = 0, z = 1 } } })));
    }

    [Fact]
    public void DrawingGroups()
    {
        var (a, b) = (_bridge.Drawing.Line(), _bridge.Drawing.Line(20));
        // The request is kept in a variable so the same one can be sent again to get
        // NAME_COLLISION.
        var create = new { type = "create_group", name = "G1", handles = new[] { H(a), H(b) } };
        Ok(Structure(create));
        var group = _bridge.Data("get_structure", new { section = "groups" }).GetProperty("items")[0];
        Assert.Equal("G1", group.GetProperty("name").GetString());
        Assert.Contains(H(b), group.GetProperty("properties").ToString());
        Assert.Equal("NAME_COLLISION", Code(Structure(create)));
        Ok(Structure(new { type = "set_group_members", name = "G1", handles = new[] { H(b) } }));
        // Quoting the handle matches only a whole JSON string, not a longer handle that happens to
        // contain it.
        Assert.DoesNotContain($"\"{H(a)}\"", _bridge.Data("get_structure", new { section = "groups" }).GetProperty("items")[0].GetProperty("properties").ToString());
        Ok(Structure(new { type = "delete_group", name = "G1" }));
        Assert.Empty(Names("groups"));
    }

    /// <summary>Block B1 made from a line and a text at base point (5, 0).</summary>
    void BlockB1()
    {
        var line = _bridge.Drawing.Line();
        var text = _bridge.Drawing.Append(new DBText { TextString = "t", Position = new Point3d(0, 5, 0) })[0];
        // The base point (5,0) becomes B1's origin; the block-definition tests below all start
        // from this block.
        Ok(Structure(new { type = "block_from_objects", name = "B1", handles = new[] { H(line), H(text) }, base_point = new { x = 5, y = 0, z = 0 } }));
    }

    /// <summary>
    /// Single throws unless exactly one member of the block has the given type.
    /// </summary>
    JsonElement Member(string block, string type) => Nodes(block).Single(n => n.GetProperty("summary").GetProperty("type").GetString() == type);

    [Fact]
    public void BlockFromObjects()
    {
        var line = _bridge.Drawing.Line();
        var text = _bridge.Drawing.Append(new DBText { TextString = "t", Position = new Point3d(0, 5, 0) })[0];
        var data = Ok(Structure(new { type = "block_from_objects", name = "B1", handles = new[] { H(line), H(text) }, base_point = new { x = 5, y = 0, z = 0 } }));
        // Both source entities are erased from the drawing once they are moved into the block.
        Assert.Equal(2, data.GetProperty("erased").GetArrayLength());
        Assert.Equal([5.0, 0, 0], Xyz(_bridge.Data("get_structure", new { section = "blocks" }).GetProperty("items").EnumerateArray().Single(r => r.GetProperty("name").GetString() == "B1").GetProperty("properties").GetProperty("origin")));
        Assert.Equal(["DBText", "Line"], Nodes("B1").Select(n => n.GetProperty("summary").GetProperty("type").GetString()).Order());
        Assert.Equal("NAME_COLLISION", Code(Structure(new { type = "block_from_objects", name = "B1", handles = new[] { H(_bridge.Drawing.Line(20)) } })));
    }

    [Fact]
    public void BlockDefinitionGeometry()
    {
        BlockB1();
        // Scale 2 turns the 10-long line into one of length 20; the rotation and the move do not
        // change its length.
        Ok(Structure(new { type = "block_definition_geometry", block = "B1", scale = 2, rotation = Math.PI / 2, move = new { x = 1, y = 1, z = 0 } }));
        var geometry = Member("B1", "Line").GetProperty("detail").GetProperty("geometry");
        Assert.Equal(20, geometry.GetProperty("length").GetDouble(), 9);
        // A scale of 0 would collapse the geometry and is refused.
        Assert.Equal("INVALID_GEOMETRY", Code(Structure(new { type = "block_definition_geometry", block = "B1", scale = 0 })));
    }

    [Fact]
    public void BlockDefinitionMembers()
    {
        BlockB1();
        // Adding a circle gives B1 three members.
        Ok(Structure(new { type = "block_definition_members", block = "B1", add = new[] { H(Circle(30, 1)) } }));
        var members = Nodes("B1");
        Assert.Equal(["Circle", "DBText", "Line"], members.Select(n => n.GetProperty("summary").GetProperty("type").GetString()).Order());
        var handles = members.Select(n => n.GetProperty("summary").GetProperty("ref").GetProperty("handle").GetString()).ToArray();
        // Asking to remove every member is refused as INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", Code(Structure(new { type = "block_definition_members", block = "B1", remove = handles })));
    }

    [Fact]
    public void BlockDefinitionText()
    {
        BlockB1();
        // Finds a member's handle inside the block definition by its entity type.
        string Handle(string type) => Member("B1", type).GetProperty("summary").GetProperty("ref").GetProperty("handle").GetString()!;
        Ok(Structure(new { type = "block_definition_text", block = "B1", handle = Handle("DBText"), text = "new" }));
        Assert.Equal("new", Member("B1", "DBText").GetProperty("detail").GetProperty("geometry").GetProperty("text").GetString());
        // Sending text to the line member is refused as UNSUPPORTED_ENTITY_TYPE.
        Assert.Equal("UNSUPPORTED_ENTITY_TYPE", Code(Structure(new { type = "block_definition_text", block = "B1", handle = Handle("Line"), text = "x" })));
    }

    [Fact]
    public void BlockDefinitionRename()
    {
        BlockB1();
        var rename = new { type = "rename_block_definition", block = "B1", new_name = "B2" };
        Ok(Structure(rename));
        Assert.Contains("B2", Names("blocks"));
        Assert.DoesNotContain("B1", Names("blocks"));
        // Sending the same rename again fails because no block named B1 is left.
        Assert.Equal("OBJECT_NOT_FOUND", Code(Structure(rename)));
    }

    [Fact]
    public void NestedAttribute()
    {
        ObjectId nested;
        // Builds block IN holding attribute definition NO and block OUT holding a reference to IN
        // with attribute value 1; nested is that reference inside OUT.
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForWrite);
            var inner = new BlockTableRecord { Name = "IN" }; blocks.Add(inner);
            var definition = new AttributeDefinition { Tag = "NO", TextString = "1" }; inner.AppendEntity(definition);
            var outer = new BlockTableRecord { Name = "OUT" }; blocks.Add(outer);
            var reference = new BlockReference(Point3d.Origin, inner.ObjectId); nested = outer.AppendEntity(reference);
            var value = new AttributeReference(); value.SetAttributeFromBlock(definition, Matrix3d.Identity);
            reference.AttributeCollection.AppendAttribute(value, reference);
            tr.Commit();
        }
        // The tag is sent in lower case and still matches NO.
        Ok(Structure(new { type = "nested_attribute", reference = H(nested), tag = "no", value = "42" }));
        // Picks the only node of OUT that carries a reference object.
        var attribute = Nodes("OUT").Single(n => n.GetProperty("reference").ValueKind == JsonValueKind.Object).GetProperty("reference").GetProperty("attributes")[0];
        Assert.Equal(("NO", "42"), (attribute.GetProperty("tag").GetString(), attribute.GetProperty("text").GetString()));
        // An unknown tag is reported as OBJECT_NOT_FOUND.
        Assert.Equal("OBJECT_NOT_FOUND", Code(Structure(new { type = "nested_attribute", reference = H(nested), tag = "XX", value = "42" })));
    }
    [Fact]
    public void EditKindsDoNotShareARequestAndLockedTargetsStay()
    {
        var (circle, line) = (Circle(0, 5), _bridge.Drawing.Line());
        object Radius(double radius) => new { type = "drawing_circle", handles = new[] { H(circle) }, radius };
        // Mixing drawing_circle with move in one request is refused, and so is mixing create_group
        // with create_layer; neither the group nor layer A is created.
        Assert.Equal("INVALID_OPERATION_ORDER", Code(Modify(Radius(7), new { type = "move", handles = new[] { H(line) }, displacement = new { x = 0, y = 5, z = 0 } })));
        Assert.Equal("INVALID_OPERATION_ORDER", Code(Structure(new { type = "create_group", name = "G1", handles = new[] { H(line) } }, new { type = "create_layer", name = "A" })));
        Assert.Empty(Names("groups"));
        Assert.Equal(["0"], Names("layers"));
        // The circle is on layer 0, the only layer, so once 0 is locked a radius change is refused
        // and the radius stays 5.
        Ok(Structure(new { type = "set_layer", name = "0", locked = true }));
        Assert.Equal("LAYER_UNAVAILABLE", Code(Modify(Radius(9))));
        Assert.Equal(5, Geometry(circle).GetProperty("radius").GetDouble(), 9);
    }

    [Fact]
    public void ARepeatedOperationIdAnswersFromTheLedger()
    {
        var array = Array(_bridge.Drawing.Line());
        // The same operation_id is sent twice. The second reply is marked replayed and lists the
        // same created handles, and query_objects still finds only the six exploded pieces.
        var explode = new { operation_id = "explode-1", operations = new[] { new { type = "native_explode", handles = new[] { array } } } };
        var first = Ok(_bridge.Write("modify_entities", explode));
        var again = _bridge.Write("modify_entities", explode);
        Assert.Equal(first.GetProperty("created").ToString(), Ok(again).GetProperty("created").ToString());
        Assert.True(again.GetProperty("data").GetProperty("replayed").GetBoolean());
        Assert.Equal(6, _bridge.Data("query_objects").GetProperty("items").GetArrayLength());
    }

    [Fact]
    public void BlockFromObjectsTakesAReferenceWithItsAttributes()
    {
        ObjectId reference;
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForWrite);
            var inner = new BlockTableRecord { Name = "IN" }; blocks.Add(inner);
            var definition = new AttributeDefinition { Tag = "NO", TextString = "7" }; inner.AppendEntity(definition);
            var model = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite);
            var insert = new BlockReference(Point3d.Origin, inner.ObjectId); reference = model.AppendEntity(insert);
            var value = new AttributeReference(); value.SetAttributeFromBlock(definition, Matrix3d.Identity);
            insert.AttributeCollection.AppendAttribute(value, insert);
            tr.Commit();
        }
        Ok(Structure(new { type = "block_from_objects", name = "OUT", handles = new[] { H(reference) }, base_point = new { x = 0, y = 0, z = 0 } }));
        var nested = Nodes("OUT").Single(n => n.GetProperty("reference").ValueKind == JsonValueKind.Object).GetProperty("reference");
        Assert.Equal("7", nested.GetProperty("attributes")[0].GetProperty("text").GetString());
    }

}
