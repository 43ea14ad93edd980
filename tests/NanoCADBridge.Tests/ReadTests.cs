/*
 * Drives the started bridge through its read commands against live drawings and checks both the
 * JSON it returns and the error codes it refuses with. Each test builds entities through Drawing
 * or the host database, issues a command by name with an anonymous argument object, and reads the
 * reply. Data yields the reply body as a JsonElement, and Error yields the refusal code compared
 * against strings. xUnit creates a new instance, and so a new Bridge, for each test, then calls
 * Dispose on it. Handles lifts the object handles out of any paged reply so that results compare
 * as plain handle lists.
 */
using System.Text.Json;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>The drawing reads of the started bridge and the refusals CadReader makes.</summary>
public sealed class ReadTests : IDisposable
{
    /// <summary>
    /// A fresh bridge per test instance keeps drawings and revisions from leaking between tests.
    /// </summary>
    readonly Bridge _bridge = new();
    public void Dispose() => _bridge.Dispose();

    /// <summary>
    /// Handles are compared as strings because that is how replies carry them under ref.handle.
    /// </summary>
    string H(ObjectId id) => id.Handle.ToString();
    /// <summary>
    /// Keeps reply order, which several assertions depend on.
    /// </summary>
    string[] Handles(JsonElement page) => page.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("ref").GetProperty("handle").GetString()!).ToArray();

    [Fact]
    public void GetDocumentsMarksTheActiveDrawing()
    {
        // Opening a second drawing makes it the active one, so the flag must move off the bridge's
        // own drawing.
        using var other = new Drawing();
        var documents = _bridge.Data("get_documents").GetProperty("documents").EnumerateArray().ToArray();
        Assert.Equal(2, documents.Length);
        Assert.Equal(other.Document.Name, documents.Single(d => d.GetProperty("is_active").GetBoolean()).GetProperty("path").GetString());
    }

    [Fact]
    public void GetDocumentTellsIdentityUnitsSpaceRevisionAndView()
    {
        // include_view asks for the view section, which is then only checked to be an object.
        var document = _bridge.Data("get_document", new { include_view = true });
        Assert.Equal(Path.GetFileName(_bridge.Drawing.Document.Name), document.GetProperty("name").GetString());
        Assert.Equal("Millimeters", document.GetProperty("units").GetProperty("name").GetString());
        Assert.Equal("model", document.GetProperty("active_space").GetString());
        Assert.Equal(JsonValueKind.Object, document.GetProperty("view").ValueKind);
        var revision = document.GetProperty("revision").GetString();
        // Any edit, here adding a line, must change the revision string a client uses to detect
        // staleness.
        _bridge.Drawing.Line();
        Assert.NotEqual(revision, _bridge.Document.GetProperty("revision").GetString());
    }

    [Fact]
    public void QueryObjectsFiltersAndContinuesByCursor()
    {
        var line = _bridge.Drawing.Line(0);
        var far = _bridge.Drawing.Append(new Circle(new Point3d(100, 100, 0), Vector3d.ZAxis, 5))[0];
        var text = _bridge.Drawing.Append(new DBText { TextString = "Door 12", Position = new Point3d(50, 0, 0) })[0];

        // Each filter alone isolates one of the three entities.
        Assert.Equal([H(far)], Handles(_bridge.Data("query_objects", new { types = new[] { "Circle" } })));
        // The lowercase "door" still matches "Door 12", so the text match ignores case.
        Assert.Equal([H(text)], Handles(_bridge.Data("query_objects", new { query_text = new { contains = "door" } })));
        // The box reaches x 20 and y 5, covering the line but neither the circle at (100, 100) nor
        // the text at x 50.
        var near = _bridge.Data("query_objects", new { query_bounds = new { min = new[] { -1.0, -1, -1 }, max = new[] { 20.0, 5, 1 } } });
        Assert.Equal([H(line)], Handles(near));
        Assert.Equal(0, near.GetProperty("match_semantics").GetProperty("bounds_unavailable_count").GetInt32());
        // No entity sits on Walls, so the result is an empty page rather than an error.
        Assert.Empty(Handles(_bridge.Data("query_objects", new { layers = new[] { "Walls" } })));

        // Three entities with a page size of 2 leave one for the second page.
        var first = _bridge.Data("query_objects", new { page_size = 2 });
        Assert.False(first.GetProperty("complete").GetBoolean());
        var rest = _bridge.Data("query_objects", new { page_size = 2, cursor = first.GetProperty("next_cursor").GetString() });
        Assert.True(rest.GetProperty("complete").GetBoolean());
        // Joining both pages gives every entity once, in creation order.
        Assert.Equal(new[] { H(line), H(far), H(text) }, Handles(first).Concat(Handles(rest)));

        // A cursor does not survive an edit of the drawing.
        var again = _bridge.Data("query_objects", new { page_size = 1 });
        // This added line is the edit that invalidates the cursor taken just before.
        _bridge.Drawing.Line(30);
        Assert.Equal("STALE_DOCUMENT", _bridge.Error("query_objects", new { page_size = 1, cursor = again.GetProperty("next_cursor").GetString() }));
    }

    [Fact]
    public void QueryObjectsReadsTheActivePaperSpaceOnlyWhenItIsActive()
    {
        _bridge.Drawing.Line();
        // Paper space is refused while model space is active.
        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("query_objects", new { read_space = "paper" }));
        LayoutManager.Current.CurrentLayout = "Layout1";
        // After switching to Layout1 the read is allowed, and it is empty because the line lives
        // in model space.
        Assert.Empty(Handles(_bridge.Data("query_objects", new { read_space = "paper" })));
    }

    [Fact]
    public void LengthsBoundsAndAreasAreExactAtVerticesArcsAndEllipses()
    {
        object V(double x, double y, double bulge = 0) => new { point = new { x, y }, bulge };
        // Create returns one handle per spec in order, so h[0] to h[6] index the seven shapes.
        var h = _bridge.Create(new { type = "polyline", vertices = new[] { V(0, 100), V(10, 100), V(10, 110), V(20, 110) } },
            new { type = "polyline", vertices = new[] { V(0, 0), V(8, 0, 0.5), V(8, 6) }, closed = true },
            new { type = "polyline", vertices = new[] { V(0, 0), V(16, 0), V(8, 28) }, closed = true },
            new { type = "ellipse", center = new { x = 50, y = 50 }, major_axis = new { x = 6, y = 2 }, radius_ratio = 0.5 },
            new { type = "arc", center = new { x = 0, y = 50 }, radius = 10, start_angle = 0.3, sweep_angle = 2.0 },
            new { type = "arc", center = new { x = 0, y = -50 }, radius = 5, start_angle = 0, sweep_angle = Math.PI },
            new { type = "line", start = new { x = -5, y = -50 }, end = new { x = 5, y = -50 } });
        // The open polyline runs 10 right, 10 up and 10 right, giving exactly 30.
        Assert.Equal(30, _bridge.Data("analyze_geometry", new { handles = new[] { h[0] } }).GetProperty("total_length").GetDouble(), 9);
        double[] Extent(string handle, string end) => _bridge.Data("analyze_geometry", new { handles = new[] { handle } }).GetProperty("extents").GetProperty(end).EnumerateArray().Select(v => v.GetDouble()).ToArray();
        // The major axis (6, 2) gives a = √40, ratio 0.5 gives b = √10, and t = atan(2/6) is the
        // axis tilt.
        var (a, b, t) = (Math.Sqrt(40), Math.Sqrt(10), Math.Atan(1.0 / 3));
        // Width of the tilted ellipse is 2√(a²cos²t + b²sin²t) = 2√(36 + 1) = 2√37.
        Assert.Equal(2 * Math.Sqrt(Math.Pow(a * Math.Cos(t), 2) + Math.Pow(b * Math.Sin(t), 2)), Extent(h[3], "max")[0] - Extent(h[3], "min")[0], 9);
        // Height is 2√(a²sin²t + b²cos²t) = 2√(4 + 9) = 2√13.
        Assert.Equal(2 * Math.Sqrt(Math.Pow(a * Math.Sin(t), 2) + Math.Pow(b * Math.Cos(t), 2)), Extent(h[3], "max")[1] - Extent(h[3], "min")[1], 9);
        // The arc spans 0.3 to 2.3 rad, passing π/2 but neither 0 nor π, so x extremes sit at the
        // endpoints (about −6.66 and 9.55) and the top is 50 + 10 = 60.
        Assert.Equal([10 * Math.Cos(2.3), 10 * Math.Cos(0.3), 60], new[] { Extent(h[4], "min")[0], Extent(h[4], "max")[0], Extent(h[4], "max")[1] }, (x, y) => Math.Abs(x - y) < 1e-9);
        var bounds = _bridge.Data("inspect_objects", new { handles = new[] { h[1] } }).GetProperty("items")[0].GetProperty("entity").GetProperty("overrides").GetProperty("bounds");
        // Bulge 0.5 on the vertical chord (8,0)→(8,6) of length 6 gives a sagitta of 0.5·3 = 1.5
        // to the right, so max x is 9.5 though no vertex lies past 8.
        Assert.Equal([9.5, 6, 0], bounds.GetProperty("max").EnumerateArray().Select(v => Math.Round(v.GetDouble(), 9)));
        // Only the triangle's apex at (8, 28) reaches into this box; every other shape stays below
        // y 27.99 or outside x 7 to 9.
        Assert.Equal([h[2]], Handles(_bridge.Data("query_objects", new { query_bounds = new { min = new[] { 7, 27.99, -1 }, max = new[] { 9.0, 29, 1 } } })));
        // A loop of an arc and its chord encloses the half disc.
        var hatch = _bridge.Create(new { type = "associative_hatch", boundaries = new[] { new[] { h[5], h[6] } } })[0];
        // Half of π·5² is 12.5π, about 39.27.
        Assert.Equal(12.5 * Math.PI, _bridge.Data("analyze_geometry", new { handles = new[] { hatch } }).GetProperty("total_area").GetDouble(), 9);
    }

    [Fact]
    public void GetSelectionReadsWhatTheHostSelected()
    {
        var line = _bridge.Drawing.Line();
        var empty = _bridge.Data("get_selection");
        // An empty selection still reads as a complete, empty page.
        Assert.Empty(Handles(empty));
        Assert.True(empty.GetProperty("complete").GetBoolean());
        _bridge.Drawing.Document.Editor.SetImpliedSelection([line]);
        var selected = _bridge.Data("get_selection");
        Assert.Equal([H(line)], Handles(selected));
        // Changing the host selection changes selection_revision, even though the drawing itself
        // was not edited.
        Assert.NotEqual(empty.GetProperty("selection_revision").GetString(), selected.GetProperty("selection_revision").GetString());
    }

    [Fact]
    public void InspectObjectsReadsDetailSectionsAndFailures()
    {
        var line = _bridge.Drawing.Line();
        var erased = _bridge.Drawing.Line(50);
        // The erased object keeps its handle, so reading it is told apart from a handle that never
        // existed.
        using (var tr = _bridge.Drawing.Database.TransactionManager.StartTransaction()) { tr.GetObject(erased, OpenMode.ForWrite).Erase(); tr.Commit(); }

        // Mixed good and bad handles still succeed, with each failure reported inside its own
        // item.
        var read = _bridge.Data("inspect_objects", new { handles = new[] { H(line), "FFFF", H(erased) } });
        var items = read.GetProperty("items").EnumerateArray().ToArray();
        Assert.Equal(10, items[0].GetProperty("entity").GetProperty("geometry").GetProperty("length").GetDouble(), 9);
        Assert.Equal("OBJECT_NOT_FOUND", items[1].GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("OBJECT_ERASED", items[2].GetProperty("error").GetProperty("code").GetString());
        Assert.Equal(2, read.GetProperty("failed_count").GetInt32());

        var compact = _bridge.Data("inspect_objects", new { handles = new[] { H(line) }, detail_sections = new[] { "properties" } }).GetProperty("items")[0].GetProperty("entity");
        // Asking only for properties leaves the geometry section null instead of omitting it.
        Assert.Equal(JsonValueKind.Null, compact.GetProperty("geometry").ValueKind);
        Assert.Equal("0", compact.GetProperty("properties").GetProperty("layer").GetString());

        var assessment = _bridge.Data("inspect_objects", new { handles = new[] { H(line) }, erase_assessment = true }).GetProperty("erase_assessment");
        Assert.True(assessment.GetProperty("eligible").GetBoolean(), assessment.ToString());
        Assert.Equal("ordinary", assessment.GetProperty("targets")[0].GetProperty("kind").GetString());

        // When every handle fails, the whole request is refused instead of returning a page of
        // errors.
        Assert.Equal("BATCH_READ_FAILED", _bridge.Error("inspect_objects", new { handles = new[] { "FFFF" } }));
    }

    [Fact]
    public void GetStructurePagesASectionAndInspectBlockWalksReferences()
    {
        var db = _bridge.Drawing.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            // With layer 0 already present, this gives three layers, so a page size of 2 needs a
            // cursor.
            foreach (var name in new[] { "A", "B" }) layers.Add(new LayerTableRecord { Name = name });
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var door = new BlockTableRecord { Name = "Door" };
            blocks.Add(door);
            door.AppendEntity(new Line(Point3d.Origin, new Point3d(1, 0, 0)));
            var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // The reference inserts the one-unit Door line at x 10 in model space.
            model.AppendEntity(new BlockReference(new Point3d(10, 0, 0), door.ObjectId));
            tr.Commit();
        }
        var first = _bridge.Data("get_structure", new { section = "layers", page_size = 2 });
        Assert.Equal(3, first.GetProperty("total_count").GetInt32());
        var rest = _bridge.Data("get_structure", new { section = "layers", page_size = 2, cursor = first.GetProperty("next_cursor").GetString() });
        Assert.Equal(["0", "A", "B"], first.GetProperty("items").EnumerateArray().Concat(rest.GetProperty("items").EnumerateArray()).Select(r => r.GetProperty("name").GetString()));

        var nodes = _bridge.Data("inspect_block", new { space = "model" }).GetProperty("nodes").EnumerateArray().ToArray();
        // The walk lists the reference and then the line inside its definition.
        Assert.Equal(["BlockReference", "Line"], nodes.Select(n => n.GetProperty("summary").GetProperty("type").GetString()));
        Assert.Equal("expanded", nodes[0].GetProperty("reference").GetProperty("expansion").GetString());
        // A nested entity reads in its definition's coordinates, with the transform into the root space beside it.
        Assert.Equal(1, nodes[1].GetProperty("detail").GetProperty("geometry").GetProperty("end")[0].GetDouble(), 9);
        // Element 3 of the transform equals the insertion x of 10.
        Assert.Equal(10, nodes[1].GetProperty("parent_transform")[3].GetDouble(), 9);
        // Entities reached through a reference are reported as not erasable.
        Assert.False(nodes[1].GetProperty("detail").GetProperty("editing").GetProperty("erasable").GetBoolean());
        // A depth of 0 stops before expanding the reference and says so in the warnings.
        Assert.Equal("depth_limit", _bridge.Data("inspect_block", new { space = "model", max_depth = 0 }).GetProperty("warnings")[0].GetString());
    }

    [Fact]
    public void RefusesWhatCadReaderChecks()
    {
        var id = _bridge.Document.GetProperty("document_id").GetString();
        // An unknown command name counts as an invalid argument.
        Assert.Equal("INVALID_ARGUMENT", _bridge.Error("read_everything"));
        Assert.Equal("INVALID_ARGUMENT", _bridge.Error("query_objects", new { page_size = "many" }));
        // An expected_revision that does not match the current one refuses the read.
        Assert.Equal("STALE_DOCUMENT", _bridge.Error("get_document", new { expected_revision = "9.9" }));

        var other = new Drawing();
        // The bridge's drawing is still open but no longer active after the second drawing opens.
        Assert.Equal("DOCUMENT_NOT_ACTIVE", _bridge.Error("get_document", new { document_id = id }));
        other.Dispose();
        // An id that matches no open drawing reads as closed.
        Assert.Equal("DOCUMENT_CLOSED", _bridge.Error("get_document", new { document_id = Guid.NewGuid().ToString() }));

        // Forty texts of 8000 characters each add up to 320,000 characters of content.
        for (int i = 0; i < 40; i++) _bridge.Drawing.Append(new MText { Contents = new string('x', 8000) });
        // Listing the forty handles fits in a reply, but inspecting them all exceeds the response
        // limit.
        Assert.Equal("RESPONSE_LIMIT_EXCEEDED", _bridge.Error("inspect_objects", new { handles = _bridge.Data("query_objects", new { page_size = 40 }).GetProperty("items").EnumerateArray().Select(i => i.GetProperty("ref").GetProperty("handle").GetString()).ToArray() }));

        _bridge.Drawing.Dispose();
        // With the bridge's drawing closed, a read has no document to target.
        Assert.Equal("NO_DOCUMENT", _bridge.Error("get_document"));
    }
}
