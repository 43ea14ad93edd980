/*
 * Runs the bridge's drawing-view tools end to end. Solids are made through create_entities or the
 * host's drawing helper, modify_structure operations create, edit, erase and delete views or
 * sections, and get_drawing_views reads them back for the asserts. Each test owns a Bridge held in
 * a field and released through IDisposable. Small helpers wrap the JSON calls: Ok asserts success
 * and returns data, Code asserts failure and returns the error code. Sheet builds the shared
 * starting point of a box on Model with Layout1 made current by the host, and Create builds the
 * view request that most tests reuse.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>Drawing views and sections written by modify_structure on solids from create_entities, each read back with get_drawing_views.</summary>
public sealed class DrawingViewTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance of the class for every test, so each test gets its own Bridge,
    /// and Dispose releases it afterwards.
    /// </summary>
    readonly Bridge _bridge = new();
    public void Dispose() => _bridge.Dispose();

    /// <summary>
    /// P and O build anonymous objects that serialize to the {x, y, z} and {x, y} point shapes the
    /// bridge requests take.
    /// </summary>
    static object P(double x, double y, double z) => new { x, y, z };
    static object O(double x, double y) => new { x, y };
    /// <summary>
    /// H reads the handle string nested under ref; the null-forgiving operator assumes the reply
    /// always carries one.
    /// </summary>
    static string H(JsonElement item) => item.GetProperty("ref").GetProperty("handle").GetString()!;

    JsonElement Structure(params object[] operations) => _bridge.Write("modify_structure", new { operations });
    /// <summary>
    /// The whole reply is passed as the assertion message, so an unexpected success prints what the
    /// bridge sent back.
    /// </summary>
    string Code(JsonElement result) { Assert.False(result.GetProperty("success").GetBoolean(), result.ToString()); return result.GetProperty("error").GetProperty("code").GetString()!; }
    JsonElement Ok(JsonElement result) { Assert.True(result.GetProperty("success").GetBoolean(), result.ToString()); return result.GetProperty("data"); }
    /// <summary>
    /// Single throws when zero or several layouts carry the name, so this also checks that layout
    /// names are unique.
    /// </summary>
    string Layout(string name) => H(_bridge.Data("get_structure", new { section = "layouts" }).GetProperty("items").EnumerateArray().Single(i => i.GetProperty("name").GetString() == name));
    JsonElement[] Views(string layout) => _bridge.Data("get_drawing_views", new { handles = new[] { layout } }).GetProperty("items").EnumerateArray().ToArray();
    /// <summary>
    /// A page size of 100 is well above the 12 elements the front view yields, so one call returns
    /// the whole listing from start onward.
    /// </summary>
    JsonElement Geometry(string layout, string view, int start = 0) => _bridge.Data("get_drawing_views", new { handles = new[] { layout }, geometry_view_handle = view, geometry_start_index = start, geometry_page_size = 100 }).GetProperty("selected_geometry");
    /// <summary>
    /// Start and end of every item are flattened into one array for the chosen axis (0 is x, 1 is
    /// y), so Min and Max give the drawn extent on the sheet.
    /// </summary>
    static double[] Coordinates(JsonElement geometry, int axis) => geometry.GetProperty("items").EnumerateArray().SelectMany(i => new[] { i.GetProperty("geometry").GetProperty("start")[axis].GetDouble(), i.GetProperty("geometry").GetProperty("end")[axis].GetDouble() }).ToArray();

    /// <summary>A 20 x 10 x 10 box on Model, then Layout1 made active by the host; returns the solid and the layout.</summary>
    (string Solid, string Layout) Sheet()
    {
        // Centred at z = 5 with height 10, the box spans x from -10 to 10, y from -5 to 5 and z
        // from 0 to 10.
        var solid = _bridge.Create(new { type = "solid", kind = "box", center = P(0, 0, 5), size = P(20, 10, 10) })[0];
        // The layout switch goes straight through the host's LayoutManager, not through a bridge
        // request.
        LayoutManager.Current.CurrentLayout = "Layout1";
        return (solid, Layout("Layout1"));
    }

    /// <summary>
    /// Front at (50, 50), top at (50, 100), left at (100, 50) and isometric at (150, 150); the "A"
    /// prefix yields names such as "A Front".
    /// </summary>
    static object Create(string layout, string solid) => new
    {
        type = "create_drawing_views", layout_handle = layout, source_handles = new[] { solid }, name_prefix = "A", front_origin = O(50, 50), top_origin = O(50, 100),
        projected_views = new[] { new { direction = "left", origin = O(100, 50) }, new { direction = "iso_top_right", origin = O(150, 150) } }
    };

    [Fact]
    public void CreateDrawingViewsMakesAFrontAndItsChildren()
    {
        var line = _bridge.Drawing.Line().Handle.ToString();
        var (solid, layout) = Sheet();
        // A line as the source is refused with SOURCE_SCOPE_MISMATCH, and the Model layout as the
        // target is refused with OUT_OF_SCOPE.
        Assert.Equal("SOURCE_SCOPE_MISMATCH", Code(Structure(Create(layout, line))));
        Assert.Equal("OUT_OF_SCOPE", Code(Structure(Create(Layout("Model"), solid))));
        var created = Ok(Structure(Create(layout, solid))).GetProperty("drawing_view_creations").EnumerateArray().Select(c => c.GetProperty("view_ref").GetProperty("handle").GetString()).ToArray();

        var views = Views(layout);
        // get_drawing_views lists the views in the same order as the creation reply returned their
        // handles.
        Assert.Equal(created, views.Select(H));
        Assert.Equal(["A Front", "A Top", "A Left", "A IsoTopRight"], views.Select(v => v.GetProperty("name").GetString()));
        var front = views[0];
        // The front is the parent: its child_view_ids hold the other three mc_ids in order, and
        // each child names the front in parent_view_id.
        Assert.Equal(views.Skip(1).Select(v => v.GetProperty("mc_id").GetString()), front.GetProperty("child_view_ids").EnumerateArray().Select(c => c.GetString()));
        Assert.All(views.Skip(1), v => Assert.Equal(front.GetProperty("mc_id").GetString(), v.GetProperty("parent_view_id").GetString()));
        // The isometric view's plane origin is its requested sheet origin, with z set to 0.
        Assert.Equal([150.0, 150, 0], views[3].GetProperty("view_plane").GetProperty("origin").EnumerateArray().Select(c => c.GetDouble()));
        Assert.All(views, v => Assert.Equal(solid, v.GetProperty("source_refs")[0].GetProperty("handle").GetString()));

        // The front view projects the box along World X about its sheet origin (50, 50): Y from -5 to 5, Z from 0 to 10.
        var page = _bridge.Data("get_drawing_views", new { handles = new[] { layout }, geometry_view_handle = H(front), geometry_page_size = 5 }).GetProperty("selected_geometry");
        // With 12 elements and a page of 5, the first page ends at next_index 5 and is marked
        // incomplete.
        Assert.Equal((12, 5, false), (page.GetProperty("total_elements").GetInt32(), page.GetProperty("next_index").GetInt32(), page.GetProperty("complete").GetBoolean()));
        var all = Geometry(layout, H(front));
        Assert.Equal((45.0, 55.0, 50.0, 60.0), (Coordinates(all, 0).Min(), Coordinates(all, 0).Max(), Coordinates(all, 1).Min(), Coordinates(all, 1).Max()));
        // Restarting at index 5 returns exactly the items after the first five of the full listing
        // and is complete, so paging by next_index neither skips nor repeats an element.
        var rest = Geometry(layout, H(front), 5);
        Assert.Equal(all.GetProperty("items").EnumerateArray().Skip(5).Select(i => i.GetProperty("geometry").ToString()), rest.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("geometry").ToString()));
        Assert.True(rest.GetProperty("complete").GetBoolean());

        var identity = _bridge.Data("get_drawing_views", new { handles = new[] { layout }, drawing_view_source_identity_handle = H(front) }).GetProperty("selected_source_identity").GetProperty("identity");
        Assert.Equal(solid, identity.GetProperty("sources")[0].GetProperty("handle").GetString());

        // FFFF names no object, a solid is not a layout, and a solid is not a drawing view, so
        // each call is refused.
        Assert.Equal("OBJECT_NOT_FOUND", _bridge.Error("get_drawing_views", new { handles = new[] { "FFFF" } }));
        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("get_drawing_views", new { handles = new[] { solid } }));
        Assert.Equal("OUT_OF_SCOPE", _bridge.Error("get_drawing_views", new { handles = new[] { layout }, geometry_view_handle = solid }));
    }

    [Fact]
    public void ViewsAreEditedErasedAndDeletedAsAGroup()
    {
        var (solid, layout) = Sheet();
        Ok(Structure(Create(layout, solid)));
        // The switch with a var pattern only unpacks the four handles, in listing order, into
        // named locals.
        var (front, top, left, iso) = Views(layout).Select(H).ToArray() switch { var v => (v[0], v[1], v[2], v[3]) };

        // Moving the front alone would leave its aligned children behind.
        Assert.Equal("DRAWING_VIEW_ALIGNMENT", Code(Structure(new { type = "set_drawing_view_properties", target = new { handle = front }, origin = O(60, 60) })));
        // A child moves alone when expected_name matches. Scale and hidden-line display change on
        // the top view only, as the later check on the left view shows.
        Ok(Structure(new { type = "set_drawing_view_properties", target = new { handle = top, expected_name = "A Top" }, origin = O(60, 120), model_scale = 2.0, show_hidden_lines = true }));
        var moved = Views(layout)[1];
        Assert.Equal([60.0, 120, 0], moved.GetProperty("view_plane").GetProperty("origin").EnumerateArray().Select(c => c.GetDouble()));
        Assert.Equal((2.0, true), (moved.GetProperty("model_scale").GetDouble(), moved.GetProperty("show_hidden_lines").GetBoolean()));
        Assert.False(Views(layout)[2].GetProperty("show_hidden_lines").GetBoolean());

        // The top view's token is refused for the isometric view, so a token is tied to the view
        // it was read from.
        Assert.Equal("PRECONDITION_FAILED", Code(Structure(new { type = "erase_drawing_view", handle = iso, view_token = Views(layout)[1].GetProperty("view_token").GetString() })));
        // The front still has children, so erasing it is refused even with its own current token.
        Assert.Equal("DRAWING_VIEW_DEPENDENTS", Code(Structure(new { type = "erase_drawing_view", handle = front, view_token = Views(layout)[0].GetProperty("view_token").GetString() })));
        Ok(Structure(new { type = "erase_drawing_view", handle = iso, view_token = Views(layout)[3].GetProperty("view_token").GetString() }));
        Assert.Equal([front, top, left], Views(layout).Select(H));

        // Deleting front and top while left still hangs off the front is refused. Listing all
        // three succeeds, reports them in target order and leaves the source solid in place.
        Assert.Equal("DRAWING_VIEW_DEPENDENTS", Code(Structure(new { type = "delete_drawing_views", targets = new[] { new { handle = front }, new { handle = top } } })));
        var deleted = Ok(Structure(new { type = "delete_drawing_views", targets = new[] { new { handle = front }, new { handle = top }, new { handle = left } } }));
        Assert.Equal([front, top, left], deleted.GetProperty("changes").EnumerateArray().Select(c => c.GetProperty("target").GetProperty("handle").GetString()));
        Assert.Empty(Views(layout));
        Assert.Equal(solid, _bridge.Data("inspect_objects", new { handles = new[] { solid } }).GetProperty("items")[0].GetProperty("entity").GetProperty("summary").GetProperty("ref").GetProperty("handle").GetString());
    }

    [Fact]
    public void SectionViewRegeneratesWhenItsCutMoves()
    {
        // The cylinder stands on the XY plane with its axis along Z, spanning z from 0 to 10 with
        // radius 10.
        var cylinder = _bridge.Create(new { type = "solid", kind = "cylinder", center = P(0, 0, 5), radius = 10.0, height = 10.0 })[0];
        object Section() => new { type = "create_section_view", name = "S", source_handles = new[] { cylinder }, section_line = new[] { P(2, -20, 0), P(2, 20, 0) }, viewing_direction = P(1, 0, 0), vertical_direction = P(0, 0, 1), origin = O(100, 0) };
        // Creating the section fails with LAYER_UNAVAILABLE until a layer named VIEWS exists, then
        // succeeds.
        Assert.Equal("LAYER_UNAVAILABLE", Code(Structure(Section())));
        Ok(Structure(new { type = "create_layer", name = "VIEWS" }));
        var created = Ok(Structure(Section())).GetProperty("changes").EnumerateArray().ToArray();
        // One change is reported for the section object, then one for the view that shows it.
        Assert.Equal(["section", "drawing_view"], created.Select(c => c.GetProperty("kind").GetString()));

        var model = Layout("Model");
        // The section view is placed on the Model layout, not on a sheet.
        var view = Views(model).Single();
        Assert.Equal((H(view), true), (created[1].GetProperty("target").GetProperty("handle").GetString(), view.GetProperty("is_root_section_view").GetBoolean()));
        var cut = view.GetProperty("section_cut");
        Assert.Equal(created[0].GetProperty("target").GetProperty("handle").GetString(), cut.GetProperty("section_ref").GetProperty("handle").GetString());
        // The cut at x = 2 through a radius 10 cylinder is 2 * sqrt(96) wide about the view's origin x = 100.
        var width = Coordinates(Geometry(model, H(view)), 0) switch { var u => u.Max() - u.Min() };
        // sqrt(96) is about 9.80, so the full chord is about 19.60; the bounds allow up to about
        // 0.6 less than that, and nothing more.
        Assert.InRange(width, 19, 2 * Math.Sqrt(96) + 1e-9);

        // The new cut at x = 8 leaves a half chord of sqrt(100 - 64) = 6, so the regenerated width
        // should be 12.
        object Cut(string token) => new { type = "set_section_view_cut", section_id = view.GetProperty("section_id").GetString(), token, section_line = new[] { P(8, -20, 0), P(8, 20, 0) } };
        // The view token is not accepted here; only the section cut's own token is.
        Assert.Equal("PRECONDITION_FAILED", Code(Structure(Cut(view.GetProperty("view_token").GetString()!))));
        var changed = Ok(Structure(Cut(cut.GetProperty("token").GetString()!)));
        // The reply lists the views regenerated for the edited section, here only this one.
        Assert.Equal([H(view)], changed.GetProperty("sections")[0].GetProperty("view_refs").EnumerateArray().Select(r => r.GetProperty("handle").GetString()));

        var after = Views(model).Single();
        Assert.Equal([8.0, -20, 0], after.GetProperty("section_cut").GetProperty("vertices")[0].EnumerateArray().Select(c => c.GetDouble()));
        // The cut's token changes on every edit, so the token read before the change is now stale.
        Assert.NotEqual(cut.GetProperty("token").GetString(), after.GetProperty("section_cut").GetProperty("token").GetString());
        width = Coordinates(Geometry(model, H(after)), 0) switch { var u => u.Max() - u.Min() };
        Assert.InRange(width, 11, 12 + 1e-9);
    }
}
