/*
 * Runs the bridge's generic edits end to end: modify_entities on entities and modify_structure on
 * layers, layouts, blocks, external references, viewports, styles and the view. Native entities
 * are added straight into the host database by Box, Table and the drawing helper, then read back
 * through inspect_objects or get_structure via Entity, Geometry, Section and Record. Ok and Code
 * assert success or failure and return the data or the error code. Several tests check that a
 * batch applies as a unit: when one operation fails, the earlier ones in the same request are not
 * written and the document revision does not move.
 */
using System.Text.Json;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>The generic modify_entities and modify_structure edits (CadModifier, CadStructureWriter, layout deletion) through the started bridge.</summary>
public sealed class GenericEditTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so every test starts with its own Bridge and releases
    /// it in Dispose.
    /// </summary>
    readonly Bridge _bridge = new();
    public void Dispose() => _bridge.Dispose();

    static string H(ObjectId id) => id.Handle.ToString();
    JsonElement Modify(params object[] operations) => _bridge.Write("modify_entities", new { operations });
    JsonElement Structure(params object[] operations) => _bridge.Write("modify_structure", new { operations });
    static JsonElement Ok(JsonElement result) { Assert.True(result.GetProperty("success").GetBoolean(), result.ToString()); return result.GetProperty("data"); }
    static string Code(JsonElement result) { Assert.False(result.GetProperty("success").GetBoolean(), result.ToString()); return result.GetProperty("error").GetProperty("code").GetString()!; }
    JsonElement Entity(ObjectId id) => _bridge.Data("inspect_objects", new { handles = new[] { H(id) } }).GetProperty("items")[0].GetProperty("entity");
    JsonElement Geometry(ObjectId id) => Entity(id).GetProperty("geometry");
    JsonElement[] Section(string section) => _bridge.Data("get_structure", new { section }).GetProperty("items").EnumerateArray().ToArray();
    JsonElement Record(string section, string name) => Section(section).Single(r => r.GetProperty("name").GetString() == name).GetProperty("properties");
    /// <summary>
    /// Rounding to 9 places removes floating-point noise, and adding 0 turns a -0.0 into +0.0.
    /// </summary>
    static double[] Xyz(JsonElement point) => point.EnumerateArray().Select(v => Math.Round(v.GetDouble(), 9) + 0).ToArray();
    /// <summary>
    /// The handle is parsed as hex with Convert.ToInt64. The boolean result of TryGetObjectId is
    /// discarded, so the returned id is whatever the out parameter holds.
    /// </summary>
    ObjectId Id(string? handle) { _bridge.Drawing.Database.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out var id); return id; }
    /// <summary>
    /// CreateBox centres the cube on the origin, so Box(10) spans -5 to 5 on each axis and has
    /// volume 1000, and Box(2) has volume 8.
    /// </summary>
    ObjectId Box(double size) { var box = new Solid3d(); box.CreateBox(size, size, size); return _bridge.Drawing.Append(box)[0]; }
    ObjectId Table()
    {
        // 3 rows by 2 columns give 6 cells, indexed row by row in the reads below: index = row * 2
        // + column, so cells[1] is row 0 column 1 and values[4] is row 2 column 0.
        var table = new Table(); table.SetSize(3, 2);
        return _bridge.Drawing.Append(table)[0];
    }

    [Fact]
    public void EraseRemovesTheEntity()
    {
        var (line, other) = (_bridge.Drawing.Line(), _bridge.Drawing.Line(20));
        Assert.Equal(H(line), Ok(Modify(new { type = "erase", handles = new[] { H(line) } })).GetProperty("erased")[0].GetProperty("handle").GetString());
        var items = _bridge.Data("inspect_objects", new { handles = new[] { H(line), H(other) } }).GetProperty("items");
        Assert.Equal("OBJECT_ERASED", items[0].GetProperty("error").GetProperty("code").GetString());
        // Erasing a handle and then moving it in the same batch is refused with
        // INVALID_OPERATION_ORDER.
        Assert.Equal("INVALID_OPERATION_ORDER", Code(Modify(new { type = "erase", handles = new[] { H(other) } }, new { type = "move", handles = new[] { H(other) }, displacement = new { x = 1, y = 0, z = 0 } })));
    }

    [Fact]
    public void PropertiesSetLayerColorAndLinetype()
    {
        Ok(Structure(new { type = "create_layer", name = "Walls" }));
        var line = _bridge.Drawing.Line();
        Ok(Modify(new { type = "properties", handles = new[] { H(line) }, layer = "Walls", color = 1, linetype = "Continuous" }));
        var properties = Entity(line).GetProperty("properties");
        Assert.Equal(("Walls", 1, "Continuous"), (properties.GetProperty("layer").GetString(), properties.GetProperty("color").GetProperty("aci").GetInt32(), properties.GetProperty("linetype").GetString()));
        // An unloaded linetype name is refused with LINETYPE_UNAVAILABLE.
        Assert.Equal("LINETYPE_UNAVAILABLE", Code(Modify(new { type = "properties", handles = new[] { H(line) }, linetype = "Dashed9" })));
    }

    [Fact]
    public void TransformsMoveRotateScaleAndMirrorCurvesAndAnnotations()
    {
        var line = _bridge.Drawing.Line();
        var circle = _bridge.Drawing.Append(new Circle(new Point3d(20, 0, 0), Vector3d.ZAxis, 5))[0];
        var text = _bridge.Drawing.Append(new DBText { TextString = "A", Height = 2, Position = new Point3d(0, 10, 0) })[0];
        string[] all = [H(line), H(circle), H(text)];
        // The operations run in order. The circle's centre (20, 0) moves to (20, 5), rotates to
        // (-5, 20), scales to (-10, 40) and mirrors to (-10, -40), while its radius doubles from 5
        // to 10. The line from (0, 0) to (10, 0) ends at (-10, 0) to (-10, -20).
        Ok(Modify(new { type = "move", handles = all, displacement = new { x = 0, y = 5, z = 0 } },
                  new { type = "rotate", handles = all, center = new { x = 0, y = 0, z = 0 }, angle = Math.PI / 2 },
                  new { type = "scale", handles = all, center = new { x = 0, y = 0, z = 0 }, factor = 2 },
                  new { type = "mirror2d", handles = all, first = new { x = 0, y = 0, z = 0 }, second = new { x = 1, y = 0, z = 0 } }));
        var geometry = Geometry(line);
        Assert.Equal([-10.0, -0, 0], Xyz(geometry.GetProperty("start")));
        Assert.Equal([-10.0, -20, 0], Xyz(geometry.GetProperty("end")));
        geometry = Geometry(circle);
        Assert.Equal([-10.0, -40, 0], Xyz(geometry.GetProperty("center")));
        Assert.Equal(10, geometry.GetProperty("radius").GetDouble(), 9);
        geometry = Geometry(text);
        // The text height doubles with the scale, from 2 to 4.
        Assert.Equal(4, geometry.GetProperty("height").GetDouble(), 9);
        // A mirrored text stays readable: its baseline still runs up, from the image of its far corner.
        Assert.Equal([-30.0, -4, 0], Xyz(geometry.GetProperty("position")));
        Assert.Equal(Math.PI / 2, geometry.GetProperty("rotation").GetDouble(), 9);
        // A scale factor of 0 is refused with INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", Code(Modify(new { type = "scale", handles = all, center = new { x = 0, y = 0, z = 0 }, factor = 0 })));
    }

    [Fact]
    public void ToleranceFrameTakesNewText()
    {
        var frame = _bridge.Drawing.Append(new FeatureControlFrame("{\\Fgdt;j}%%v0.1", Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis))[0];
        // The tolerance text is stored exactly as given and read back unchanged.
        var data = Ok(Modify(new { type = "set_tolerance", handles = new[] { H(frame) }, text = "{\\Fgdt;u}%%v0.05" }));
        Assert.Equal("{\\Fgdt;u}%%v0.05", data.GetProperty("tolerance_changes")[0].GetProperty("text").GetString());
        Assert.Equal("{\\Fgdt;u}%%v0.05", Geometry(frame).GetProperty("text").GetString());
        // A line has no tolerance text, so set_tolerance is refused with UNSUPPORTED_ENTITY_TYPE.
        Assert.Equal("UNSUPPORTED_ENTITY_TYPE", Code(Modify(new { type = "set_tolerance", handles = new[] { H(_bridge.Drawing.Line()) }, text = "x" })));
    }

    [Fact]
    public void TableCellsTakeTextFormulasAndFormulaRanges()
    {
        var table = Table();
        // A1 holds 2 and A2 = A1 * 3 = 6, so the Sum over rows 0 to 1 of column 0, placed in row
        // 2, evaluates to 8.
        Ok(Modify(new { type = "set_table_cell", handles = new[] { H(table) }, row = 0, column = 0, formula = "=2" },
                  new { type = "set_table_cell", handles = new[] { H(table) }, row = 1, column = 0, formula = "=A1*3" },
                  new { type = "set_table_cell", handles = new[] { H(table) }, row = 0, column = 1, text = "pcs" }));
        Ok(Modify(new { type = "set_table_formula_range", handles = new[] { H(table) }, row = 2, column = 0, function = "Sum", range = new { top_row = 0, left_column = 0, bottom_row = 1, right_column = 0 } }));
        var geometry = Geometry(table);
        Assert.Equal("pcs", geometry.GetProperty("cells")[1].GetProperty("text").GetString());
        Assert.Contains("Sum", geometry.GetProperty("values")[4].GetProperty("formula").GetString());
        Assert.Equal(8, geometry.GetProperty("values")[4].GetProperty("native_value").GetDouble(), 9);
        // Writing a formula over A1, which already holds one and feeds the others, is refused with
        // CELL_OUT_OF_RANGE.
        Assert.Equal("CELL_OUT_OF_RANGE", Code(Modify(new { type = "set_table_cell", handles = new[] { H(table) }, row = 0, column = 0, formula = "=A1+1" })));
    }

    [Fact]
    public void GeneralCellsWhoseTextReadsAsANumberFeedFormulas()
    {
        // Four rows by two columns with 2, 5 and 11 as text in column A. With no range given, the
        // Sum at row 3 reads "=Sum(A1:A3)" and gives 2 + 5 + 11 = 18.
        var table = _bridge.Create(new { type = "table", position = new { x = 0, y = 0 }, rows = 4, columns = 2, cells = new[] { new[] { "2" }, new[] { "5" }, new[] { "11" } } })[0];
        Ok(Modify(new { type = "set_table_formula_range", handles = new[] { table }, row = 3, column = 0, function = "Sum" }));
        // A structural edit keeps a Sum over such cells.
        Ok(Modify(new { type = "insert_rows", handles = new[] { table }, table_token = Geometry(Id(table)).GetProperty("token").GetString(), index = 4, count = 1, size = 5, values = new[] { new[] { "x", "y" } } }));
        // A1 + A2 * 2 = 2 + 5 * 2 = 12; values[6] and values[7] are row 3, columns A and B.
        Ok(Modify(new { type = "set_table_cell", handles = new[] { table }, row = 3, column = 1, formula = "=A1+A2*2" }));
        var values = Geometry(Id(table)).GetProperty("values");
        Assert.Equal("=Sum(A1:A3)", values[6].GetProperty("formula").GetString());
        Assert.Equal([18.0, 12], values.EnumerateArray().Skip(6).Take(2).Select(v => v.GetProperty("native_value").GetDouble()));
    }

    [Fact]
    public void TableRowsAndColumnsInsertAndDeleteAgainstTheToken()
    {
        var table = Table();
        var token = Geometry(table).GetProperty("token").GetString();
        // Inserting one row at index 1 gives 4 rows; the new row is 5 high, and cells[3] (row 1,
        // column 1) holds "y".
        Ok(Modify(new { type = "insert_rows", handles = new[] { H(table) }, table_token = token, index = 1, count = 1, size = 5, values = new[] { new[] { "x", "y" } } }));
        var geometry = Geometry(table);
        Assert.Equal((4, 5.0, "y"), (geometry.GetProperty("rows").GetInt32(), geometry.GetProperty("row_heights")[1].GetDouble(), geometry.GetProperty("cells")[3].GetProperty("text").GetString()));
        // Each edit must carry the token read after the last change. After column 0 is gone, one
        // column is left and cells[1] is row 1 holding "y".
        Ok(Modify(new { type = "delete_columns", handles = new[] { H(table) }, table_token = geometry.GetProperty("token").GetString(), index = 0, count = 1 }));
        geometry = Geometry(table);
        Assert.Equal((1, "y"), (geometry.GetProperty("columns").GetInt32(), geometry.GetProperty("cells")[1].GetProperty("text").GetString()));
        // The token read before both edits is refused with STALE_TOPOLOGY.
        Assert.Equal("STALE_TOPOLOGY", Code(Modify(new { type = "delete_rows", handles = new[] { H(table) }, table_token = token, index = 0, count = 1 })));
    }

    [Fact]
    public void SolidsAreSlicedAndReplaced()
    {
        var (solid, small) = (Box(10), Box(2));
        // The cube spans z from -5 to 5, so a cut at z = 2 leaves 7 * 100 = 700 and 3 * 100 = 300,
        // which sum to the original 1000.
        var data = Ok(Modify(new { type = "slice_solid", handles = new[] { H(solid) }, plane_origin = new { x = 0, y = 0, z = 2 }, plane_normal = new { x = 0, y = 0, z = 1 } }));
        var other = data.GetProperty("slice_mappings")[0].GetProperty("other").GetProperty("handle").GetString();
        var items = _bridge.Data("inspect_objects", new { handles = new[] { H(solid), other } }).GetProperty("items");
        Assert.Equal(1000, items[0].GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble() + items[1].GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble(), 6);
        Assert.Equal(300, Math.Min(items[0].GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble(), items[1].GetProperty("entity").GetProperty("geometry").GetProperty("volume").GetDouble()), 6);
        // The 2-unit cube spans z from -1 to 1, so a plane at z = 50 misses it and the slice is
        // refused.
        Assert.Equal("PLANE_DOES_NOT_SPLIT_SOLID", Code(Modify(new { type = "slice_solid", handles = new[] { H(small) }, plane_origin = new { x = 0, y = 0, z = 50 }, plane_normal = new { x = 0, y = 0, z = 1 } })));

        // replace_solid gives the target the body of the source, so the 10-unit cube now has
        // volume 8.
        Ok(Modify(new { type = "replace_solid", handles = new[] { H(solid) }, source = H(small) }));
        Assert.Equal(8, Geometry(solid).GetProperty("volume").GetDouble(), 6);
        // Replacing from a source that the same batch then erases is refused with
        // INVALID_OPERATION_ORDER.
        Assert.Equal("INVALID_OPERATION_ORDER", Code(Modify(new { type = "replace_solid", handles = new[] { H(solid) }, source = H(small) }, new { type = "erase", handles = new[] { H(small) } })));
    }

    [Fact]
    public void SolidsAreOffsetAndShelledLikeTheirFinishedCopies()
    {
        var solid = Box(10);
        JsonElement Topology(ObjectId id) => _bridge.Data("inspect_solid_topology", new { handles = new[] { H(id) } });
        Assert.Equal("STALE_TOPOLOGY", Code(Modify(new { type = "solid_offset", handles = new[] { H(solid) }, distance = 1, topology_token = "0" })));
        // The offset must carry the current snapshot token. Offsetting by 1 grows the 10-unit cube
        // to 12, and 12^3 = 1728.
        Assert.Equal(1, Ok(Modify(new { type = "solid_offset", handles = new[] { H(solid) }, distance = 1, topology_token = Topology(solid).GetProperty("snapshot_token").GetString() })).GetProperty("stock_changes")[0].GetProperty("offset").GetDouble());
        Assert.Equal(1728, Geometry(solid).GetProperty("volume").GetDouble(), 6);
        // Both passes compare an in-place shell with a finishing copy of an identical box. With 0
        // faces removed the 1-unit wall leaves 1000 - 8^3 = 488; with 1 face removed the cavity is
        // 8 * 8 * 9 = 576, leaving 424.
        foreach (var faces in new[] { 0, 1 })
        {
            // Shell reads a fresh topology snapshot for the given solid, so the token and face ids
            // belong to that solid; faces is the loop variable of the current pass.
            object Shell(ObjectId id, string type, string kind)
            {
                var topology = Topology(id);
                return new { type, kind, handles = new[] { H(id) }, source_handle = H(id), topology_token = topology.GetProperty("snapshot_token").GetString(), subentities = topology.GetProperty("faces").EnumerateArray().Take(faces).Select(f => f.GetProperty("native_id").GetString()).ToArray(), size = 1 };
            }
            // The copy is made from a third box through create_entities, while box is edited in
            // place. Both must end with the same volume.
            var (box, copy) = (Box(10), Id(_bridge.Create(Shell(Box(10), "solid_finishing_copy", "shell_copy"))[0]));
            Ok(Modify(Shell(box, "solid_finishing", "shell")));
            Assert.Equal(faces == 0 ? 488 : 424, Geometry(copy).GetProperty("volume").GetDouble(), 6);
            Assert.Equal(Geometry(copy).GetProperty("volume").GetDouble(), Geometry(box).GetProperty("volume").GetDouble(), 6);
        }
    }

    [Fact]
    public void ResolveRefusesUnknownErasedForeignAndLockedTargets()
    {
        var line = _bridge.Drawing.Line();
        var erased = _bridge.Drawing.Line(20);
        Ok(Modify(new { type = "erase", handles = new[] { H(erased) } }));
        object Move(string handle) => new { type = "move", handles = new[] { handle }, displacement = new { x = 1, y = 0, z = 0 } };
        // An unknown handle, an erased line and the layer table are refused with three different
        // codes.
        Assert.Equal("OBJECT_NOT_FOUND", Code(Modify(Move("FFFF"))));
        Assert.Equal("OBJECT_ERASED", Code(Modify(Move(H(erased)))));
        Assert.Equal("OUT_OF_SCOPE", Code(Modify(Move(H(_bridge.Drawing.Database.LayerTableId)))));
        // Locking layer 0 makes the line on it refuse edits, report transformable false and stay
        // at the origin.
        Ok(Structure(new { type = "set_layer", name = "0", locked = true }));
        Assert.Equal("LAYER_UNAVAILABLE", Code(Modify(Move(H(line)))));
        Assert.False(Entity(line).GetProperty("editing").GetProperty("transformable").GetBoolean());
        Assert.Equal([0.0, 0, 0], Xyz(Geometry(line).GetProperty("start")));
    }

    [Fact]
    public void AFailingEditLeavesTheWholeBatchUnwritten()
    {
        var line = _bridge.Drawing.Line();
        var solid = Box(2);
        // The move comes first but is still not written, because the slice later in the batch
        // fails.
        Assert.Equal("PLANE_DOES_NOT_SPLIT_SOLID", Code(Modify(
            new { type = "move", handles = new[] { H(line) }, displacement = new { x = 0, y = 7, z = 0 } },
            new { type = "slice_solid", handles = new[] { H(solid) }, plane_origin = new { x = 0, y = 0, z = 50 }, plane_normal = new { x = 0, y = 0, z = 1 } })));
        Assert.Equal([0.0, 0, 0], Xyz(Geometry(line).GetProperty("start")));
    }

    [Fact]
    public void LayersAreCreatedAndChanged()
    {
        // A layer can be created locked with ACI 3 while layer 0 is turned off, all in one batch.
        Ok(Structure(new { type = "create_layer", name = "Walls", color = 3, locked = true }, new { type = "set_layer", name = "0", off = true }));
        Ok(Structure(new { type = "set_layer", name = "Walls", new_name = "Doors", locked = false }));
        var doors = Record("layers", "Doors");
        Assert.Equal((3, false), (doors.GetProperty("color").GetProperty("aci").GetInt32(), doors.GetProperty("is_locked").GetBoolean()));
        Assert.True(Record("layers", "0").GetProperty("is_off").GetBoolean());
        // Layer names clash regardless of case, so "doors" is refused while "Doors" exists.
        Assert.Equal("NAME_CONFLICT", Code(Structure(new { type = "create_layer", name = "doors" })));
    }

    [Fact]
    public void LayoutsAreCreatedRenamedAndAnEmptyOneDeleted()
    {
        Ok(Structure(new { type = "create_layout", name = "L2" }));
        Ok(Structure(new { type = "rename_layout", name = "L2", new_name = "Sheet2" }));
        // Layouts are listed in order: Model, then the paper layouts in creation order.
        Assert.Equal(["Model", "Layout1", "Sheet2"], Section("layouts").Select(r => r.GetProperty("name").GetString()));
        Ok(Structure(new { type = "delete_layout", name = "Sheet2" }));
        Assert.Equal(["Model", "Layout1"], Section("layouts").Select(r => r.GetProperty("name").GetString()));
        // Layout1 is the only paper layout left, so deleting it is refused with LAST_LAYOUT.
        Assert.Equal("LAST_LAYOUT", Code(Structure(new { type = "delete_layout", name = "Layout1" })));
    }

    [Fact]
    public void LayoutDeletionRefusesAFilledOrActiveLayout()
    {
        Ok(Structure(new { type = "create_layout", name = "L2" }));
        var block = Record("layouts", "Layout1").GetProperty("block").GetProperty("handle").GetString();
        // The line goes straight into Layout1's block record through a native transaction, so the
        // layout is no longer empty.
        using (var tr = _bridge.Drawing.Database.TransactionManager.StartTransaction())
        {
            var sheet = (BlockTableRecord)tr.GetObject(Id(block), OpenMode.ForWrite);
            sheet.AppendEntity(new Line(Point3d.Origin, new Point3d(1, 1, 0)));
            tr.Commit();
        }
        Assert.Equal("LAYOUT_NOT_EMPTY", Code(Structure(new { type = "delete_layout", name = "Layout1" })));
        // With L2 made current by the host, deleting it is refused with LAYOUT_ACTIVE, and Model
        // can never be deleted.
        LayoutManager.Current.CurrentLayout = "L2";
        Assert.Equal("LAYOUT_ACTIVE", Code(Structure(new { type = "delete_layout", name = "L2" })));
        Assert.Equal("OUT_OF_SCOPE", Code(Structure(new { type = "delete_layout", name = "Model" })));
    }

    [Fact]
    public void BlocksAreCreatedAndChanged()
    {
        Ok(Structure(new { type = "create_block", name = "Door", origin = new { x = 1, y = 2, z = 0 } }));
        Ok(Structure(new { type = "set_block", name = "Door", origin = new { x = 3, y = 4, z = 0 }, comments = "swing" }));
        Assert.Equal([3.0, 4, 0], Xyz(Record("blocks", "Door").GetProperty("origin")));
        // set_block on an unknown block name is refused with OBJECT_NOT_FOUND.
        Assert.Equal("OBJECT_NOT_FOUND", Code(Structure(new { type = "set_block", name = "Window", comments = "x" })));
    }

    [Fact]
    public void ExternalReferencesAttachDrawingsAndImages()
    {
        // Both files are written with a single character so that their paths exist on disk.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var (plan, photo) = (Path.Combine(folder, "Plan.dwg"), Path.Combine(folder, "photo.png"));
        File.WriteAllText(plan, "x"); File.WriteAllText(photo, "x");
        var placed = Ok(Structure(new { type = "external_reference", path = plan, position = new { x = 10, y = 20 }, scale = 2 })).GetProperty("created")[0].GetProperty("handle").GetString();
        // The attached drawing shows up as a block named after the file name without its
        // extension.
        var xref = Record("blocks", "Plan").GetProperty("external_reference");
        Assert.Equal((plan, "attach", true, true), (xref.GetProperty("path").GetString(), xref.GetProperty("attachment").GetString(), xref.GetProperty("file_found").GetBoolean(), xref.GetProperty("resolved").GetBoolean()));
        var reference = _bridge.Data("inspect_block", new { space = "model" }).GetProperty("nodes")[0].GetProperty("reference");
        // position[1] is the y of the requested (10, 20), and scale[0] is the factor 2.
        Assert.Equal(("external_reference", 20.0, 2.0), (reference.GetProperty("expansion").GetString(), reference.GetProperty("position")[1].GetDouble(), reference.GetProperty("scale")[0].GetDouble()));
        var image = Ok(Structure(new { type = "external_reference", path = photo, scale = 3 })).GetProperty("created")[0].GetProperty("handle").GetString();
        Assert.Equal([placed, image], _bridge.Data("query_objects").GetProperty("items").EnumerateArray().Select(i => i.GetProperty("ref").GetProperty("handle").GetString()));
        // The revision read here must not change across the three failing requests that follow,
        // and the Walls layer from the failing batch must not appear.
        var revision = _bridge.Document.GetProperty("revision").GetString();
        Assert.Equal("OBJECT_NOT_FOUND", Code(Structure(new { type = "external_reference", path = Path.Combine(folder, "gone.dwg") })));
        Assert.Equal("NAME_CONFLICT", Code(Structure(new { type = "create_layer", name = "Walls" }, new { type = "external_reference", path = plan })));
        // Attaching the same image a second time is refused with NAME_CONFLICT.
        Assert.Equal("NAME_CONFLICT", Code(Structure(new { type = "external_reference", path = photo })));
        Assert.Equal(revision, _bridge.Document.GetProperty("revision").GetString());
        Assert.DoesNotContain(Section("layers"), r => r.GetProperty("name").GetString() == "Walls");
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ViewportsAreCreatedChangedClippedAndDeleted()
    {
        // The viewport is 100 wide and 80 high, centred at (100, 100) on Layout1, and shows a
        // model area 50 high about the origin.
        var data = Ok(Structure(new { type = "create_viewport", layout = "Layout1", center = new { x = 100, y = 100, z = 0 }, width = 100, height = 80, view_center = new { x = 0, y = 0, z = 0 }, view_height = 50 }));
        var viewport = data.GetProperty("changes")[0].GetProperty("target").GetProperty("handle").GetString();
        Ok(Structure(new { type = "set_viewport", handle = viewport, view_height = 25, locked = true }));
        var read = Section("viewports").Single(r => r.GetProperty("ref").GetProperty("handle").GetString() == viewport).GetProperty("properties");
        Assert.Equal((25.0, true, 100.0), (read.GetProperty("view_height").GetDouble(), read.GetProperty("is_locked").GetBoolean(), read.GetProperty("width").GetDouble()));

        var outline = new Polyline();
        // The triangle lies inside the viewport's span of 50 to 150 in x and 60 to 140 in y. It is
        // added to the viewport's owning block, the layout, through a native transaction.
        foreach (var (x, y) in new[] { (60.0, 70.0), (140.0, 70.0), (100.0, 130.0) }) outline.AddVertexAt(outline.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
        outline.Closed = true;
        ObjectId boundary;
        using (var tr = _bridge.Drawing.Database.TransactionManager.StartTransaction())
        {
            var sheet = (BlockTableRecord)tr.GetObject(tr.GetObject(Id(viewport), OpenMode.ForRead).OwnerId, OpenMode.ForWrite);
            boundary = sheet.AppendEntity(outline); tr.Commit();
        }
        Ok(Structure(new { type = "clip_viewport", handle = viewport, boundary = H(boundary) }));
        Assert.Contains(H(boundary), Section("viewport_clipping").Single(r => r.GetProperty("ref").GetProperty("handle").GetString() == viewport).ToString());
        Assert.True(Section("viewports").Single(r => r.GetProperty("ref").GetProperty("handle").GetString() == viewport).GetProperty("properties").GetProperty("clipped").GetBoolean());
        // A plain line is refused as a clip boundary with INVALID_ARGUMENT.
        Assert.Equal("INVALID_ARGUMENT", Code(Structure(new { type = "clip_viewport", handle = viewport, boundary = H(_bridge.Drawing.Line()) })));

        Ok(Structure(new { type = "delete_viewport", handle = viewport }));
        Assert.DoesNotContain(Section("viewports"), r => r.GetProperty("ref").GetProperty("handle").GetString() == viewport);
    }

    [Fact]
    public void NativeStylesAreCreatedRenamedAndDeleted()
    {
        // Notes is made as a copy of the Standard text style.
        Ok(Structure(new { type = "create_style", kind = "text", name = "Notes", from = "Standard" }));
        Ok(Structure(new { type = "rename_style", kind = "text", name = "Notes", new_name = "Labels" }));
        Assert.Equal(["Labels", "Standard"], Section("text_styles").Select(r => r.GetProperty("name").GetString()).Order());
        // The search for the style's users passes over the block record of a layout deleted before.
        Ok(Structure(new { type = "create_layout", name = "Gone" }));
        Ok(Structure(new { type = "delete_layout", name = "Gone" }));
        Ok(Structure(new { type = "delete_style", kind = "text", name = "Labels" }));
        Assert.Equal(["Standard"], Section("text_styles").Select(r => r.GetProperty("name").GetString()));
        // Standard is refused for deletion with OUT_OF_SCOPE.
        Assert.Equal("OUT_OF_SCOPE", Code(Structure(new { type = "delete_style", kind = "text", name = "Standard" })));
    }

    [Fact]
    public void TheViewFitsTheNamedObjects()
    {
        var circle = _bridge.Drawing.Append(new Circle(new Point3d(500, 300, 0), Vector3d.ZAxis, 10))[0];
        // The circle is 20 across, so a padding of 0.1 gives a view height between 20 and 30. A
        // padding of 1 is refused.
        Ok(Structure(new { type = "fit_view", handles = new[] { H(circle) }, padding = 0.1 }));
        var view = _bridge.Data("get_document", new { include_view = true }).GetProperty("view");
        Assert.Equal([500.0, 300], view.GetProperty("center_view").EnumerateArray().Select(v => Math.Round(v.GetDouble(), 6)).ToArray());
        Assert.InRange(view.GetProperty("height").GetDouble(), 20, 30);
        Assert.Equal("INVALID_ARGUMENT", Code(Structure(new { type = "fit_view", handles = new[] { H(circle) }, padding = 1 })));
        // Each space keeps its own view, and switching layout moves the revision.
        double CenterX() => _bridge.Data("get_document", new { include_view = true }).GetProperty("view").GetProperty("center_view")[0].GetDouble();
        var revision = _bridge.Document.GetProperty("revision").GetString();
        LayoutManager.Current.CurrentLayout = "Layout1";
        Assert.NotEqual(revision, _bridge.Document.GetProperty("revision").GetString());
        // Layout1 still has its own view centred at x = 0, and switching back restores Model's
        // centre at 500.
        Assert.Equal(0, CenterX());
        LayoutManager.Current.CurrentLayout = "Model";
        Assert.Equal(500, CenterX(), 6);
        // A view twisted a quarter turn shows world X upright, so a line along X sets the height.
        var editor = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
        using (var twisted = editor.GetCurrentView()) { twisted.ViewTwist = Math.PI / 2; editor.SetCurrentView(twisted); }
        var line = _bridge.Drawing.Append(new Line(new Point3d(0, 0, 0), new Point3d(100, 0, 0)))[0];
        Ok(Structure(new { type = "fit_view", handles = new[] { H(line) }, padding = 0.1 }));
        // The line is 100 long, and 100 * (1 + 2 * 0.1) = 120, matching the reported height.
        Assert.Equal(120, _bridge.Data("get_document", new { include_view = true }).GetProperty("view").GetProperty("height").GetDouble(), 6);
    }

    [Fact]
    public void StructureBatchesRefuseNameClashesAndEditsAfterDeletion()
    {
        // Two layers whose names differ only in case clash even within one batch.
        Assert.Equal("NAME_CONFLICT", Code(Structure(new { type = "create_layer", name = "A" }, new { type = "create_layer", name = "a" })));
        Ok(Structure(new { type = "create_layout", name = "L2" }, new { type = "create_style", kind = "text", name = "S" }));
        // Renaming a style deleted earlier in the same batch is refused. Nothing from that batch
        // is written, so Standard and S remain, and layer 0 is still the only layer.
        Assert.Equal("INVALID_OPERATION_ORDER", Code(Structure(new { type = "delete_style", kind = "text", name = "S" }, new { type = "rename_style", kind = "text", name = "S", new_name = "T" })));
        Assert.Equal(2, Section("text_styles").Length);
        Assert.Single(Section("layers"));
    }
}
