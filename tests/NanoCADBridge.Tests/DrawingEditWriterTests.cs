using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace NanoCADBridge.Tests;

/// <summary>Each drawing edit writer runs one edit from its wire form, and refuses one mistake before writing.</summary>
public sealed class DrawingEditWriterTests : IDisposable
{
    readonly Drawing _drawing = new();
    readonly DocumentRegistry _registry = new();
    readonly JsonLog _log = new(Path.GetTempFileName());
    DocumentState State => _registry.Get(_drawing.Document);
    Database Db => _drawing.Database;

    public void Dispose() { _registry.Dispose(); _drawing.Dispose(); File.Delete(_log.Path); }

    static string H(ObjectId id) => id.Handle.ToString();
    static string Handles(params ObjectId[] ids) => JsonSerializer.Serialize(ids.Select(H));
    ModifyArguments Modify(string operations) => JsonSerializer.Deserialize<ModifyArguments>($$"""{"bridge_id":"b","document_id":"{{State.Id}}","expected_revision":"{{State.Revision}}","operation_id":"{{Guid.NewGuid()}}","units":"mm","operations":{{operations}}}""", Wire.Json)!;
    StructureWriteArguments Structure(string operations) => JsonSerializer.Deserialize<StructureWriteArguments>($$"""{"bridge_id":"b","document_id":"{{State.Id}}","expected_revision":"{{State.Revision}}","operation_id":"{{Guid.NewGuid()}}","operations":{{operations}}}""", Wire.Json)!;
    static WriteJob Job(IWriteArguments args) => new("write", "r1", args.OperationId, args, CancellationToken.None, new Dictionary<string, Result>());
    static readonly ReadContext Context = new("b", "d", "1", "t");

    static JsonElement Ok(Result result) { Assert.True(result.success, JsonSerializer.Serialize(result, Wire.Json)); return Wire.Element(result.data); }
    static void Refused(Result result, string code)
    {
        Assert.False(result.success);
        Assert.Equal(code, result.error!.code);
        Assert.Equal("not_started", Wire.Element(result.error.details).GetProperty("write_status").GetString());
    }
    TValue Get<T, TValue>(ObjectId id, Func<T, TValue> pick) where T : DBObject { using var tr = Db.TransactionManager.StartTransaction(); return pick((T)tr.GetObject(id, OpenMode.ForRead, true)); }
    ObjectId Circle(double x, double r) => _drawing.Append(new Circle(new Point3d(x, 0, 0), Vector3d.ZAxis, r))[0];

    [Fact]
    public void SetDrawOrder()
    {
        var (a, b, c) = (_drawing.Line(), _drawing.Line(1), _drawing.Line(2));
        var args = Modify($$"""[{"type":"set_draw_order","handles":["{{H(a)}}"],"position":"top"},{"type":"set_draw_order","handles":["{{H(c)}}"],"position":"below","relative_to":"{{H(b)}}"}]""");
        Ok(CadDrawOrder407.Execute(args, State, Job(args), Context, _log));
        var space = Get<BlockTableRecord, ObjectId>(Db.CurrentSpaceId, space => space.DrawOrderTableId);
        Assert.Equal([c, b, a], Get<DrawOrderTable, ObjectId[]>(space, table => table.GetFullDrawOrder(0).ToArray()));
        args = Modify($$"""[{"type":"set_draw_order","handles":["{{H(a)}}"],"position":"front"}]""");
        Refused(CadDrawOrder407.Execute(args, State, Job(args), Context, _log), "INVALID_ARGUMENT");
    }

    [Fact]
    public void DimensionAssociation()
    {
        var line = _drawing.Line();
        var dimension = _drawing.Append(new AlignedDimension(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(5, 5, 0), "", Db.Dimstyle))[0];
        string Token() { using var tr = Db.TransactionManager.StartTransaction(); return CadDimensionAssociation385.Capture((Dimension)tr.GetObject(dimension, OpenMode.ForRead), Db, tr, () => { }, ObjectId.Null).Token; }
        var args = Modify($$"""[{"type":"associate_dimension","handles":["{{H(dimension)}}"],"association_token":"{{Token()}}","bindings":[{"role":"xline1","handle":"{{H(line)}}","snap":"start"},{"role":"xline2","handle":"{{H(line)}}","snap":"end"}]}]""");
        Ok(CadDimensionAssociationWriter385.Execute(args, State, Job(args), Context, _log));
        using (var tr = Db.TransactionManager.StartTransaction()) { ((Line)tr.GetObject(line, OpenMode.ForWrite)).EndPoint = new Point3d(20, 0, 0); tr.Commit(); }
        args = Modify($$"""[{"type":"update_dimension_association","handles":["{{H(dimension)}}"],"association_token":"stale"}]""");
        Refused(CadDimensionAssociationWriter385.Execute(args, State, Job(args), Context, _log), "DIMENSION_ASSOCIATION_CHANGED");
        args = Modify($$"""[{"type":"update_dimension_association","handles":["{{H(dimension)}}"],"association_token":"{{Token()}}"}]""");
        Ok(CadDimensionAssociationWriter385.Execute(args, State, Job(args), Context, _log));
        Assert.Equal(20, Get<AlignedDimension, double>(dimension, d => d.Measurement), 9);
        args = Modify($$"""[{"type":"detach_dimension_association","handles":["{{H(dimension)}}"],"association_token":"{{Token()}}"}]""");
        Ok(CadDimensionAssociationWriter385.Execute(args, State, Job(args), Context, _log));
        Assert.Empty(Get<Line, ObjectIdCollection>(line, l => l.GetPersistentReactorIds()));
    }

    [Fact]
    public void HatchFillAssociationAndBoundary()
    {
        var (outer, inner) = (Circle(50, 5), Circle(50, 2));
        ObjectId hatch;
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var h = new Hatch(); hatch = ((BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(h);
            h.Associative = true; h.AppendLoop(HatchLoopTypes.External, new ObjectIdCollection([outer])); h.EvaluateHatch(true); tr.Commit();
        }
        var args = Modify($$"""[{"type":"hatch_fill","handles":["{{H(hatch)}}"],"pattern_name":"ANSI31","pattern_scale":2}]""");
        Ok(CadHatchFillWriter377.Execute(args, State, Job(args), Context, _log));
        Assert.Equal(("ANSI31", 2.0), Get<Hatch, (string, double)>(hatch, h => (h.PatternName, h.PatternScale)));
        args = Modify($$"""[{"type":"hatch_fill","handles":["{{H(hatch)}}"],"pattern_name":"ANSI 31"}]""");
        Refused(CadHatchFillWriter377.Execute(args, State, Job(args), Context, _log), "INVALID_ARGUMENT");

        args = Modify($$"""[{"type":"hatch_boundary","handles":["{{H(hatch)}}"],"boundary_handles":["{{H(outer)}}","{{H(inner)}}"]}]""");
        Ok(CadHatchBoundaryWriter349.Execute(args, State, Job(args), Context, _log));
        Assert.Equal(2, Get<Hatch, int>(hatch, h => h.GetAssociatedObjectIds().Count));
        args = Modify($$"""[{"type":"hatch_boundary","handles":["{{H(hatch)}}"],"boundary_handles":["{{H(_drawing.Line())}}"]}]""");
        Refused(CadHatchBoundaryWriter349.Execute(args, State, Job(args), Context, _log), "UNSUPPORTED_HATCH_BOUNDARY");

        args = Modify($$"""[{"type":"detach_hatch_association","handles":["{{H(hatch)}}"]}]""");
        Ok(CadHatchAssociationWriter358.Execute(args, State, Job(args), Context, _log));
        Assert.False(Get<Hatch, bool>(hatch, h => h.Associative));
        Assert.Empty(Get<Circle, ObjectIdCollection>(outer, c => c.GetPersistentReactorIds()));
        Refused(CadHatchAssociationWriter358.Execute(args, State, Job(args), Context, _log), "PRECONDITION_FAILED");
    }

    [Fact]
    public void AssociativeHatchFollowsItsBoundaryCurves()
    {
        var square = new Polyline();
        foreach (var (x, y) in new[] { (0.0, 0.0), (20.0, 0.0), (20.0, 20.0), (0.0, 20.0) }) square.AddVertexAt(square.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
        square.Closed = true;
        var outer = _drawing.Append(square)[0];
        var island = _drawing.Append(new Line(new Point3d(5, 5, 0), new Point3d(10, 5, 0)), new Line(new Point3d(10, 5, 0), new Point3d(10, 10, 0)), new Line(new Point3d(5, 5, 0), new Point3d(10, 10, 0)));
        AssociativeHatchSpec Spec(string boundaries) => (AssociativeHatchSpec)JsonSerializer.Deserialize<EntitySpec>($$"""{"type":"associative_hatch","boundaries":{{boundaries}},"pattern_name":"ANSI31","pattern_scale":2,"hatch_style":"normal"}""", Wire.Json)!;
        using var tr = Db.TransactionManager.StartTransaction();
        var boundary = CadAssociativeHatch.Resolve(Spec($"[{Handles(outer)},{Handles(island)}]"), Db, tr, Db.CurrentSpaceId);
        var hatch = new Hatch();
        ((BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(hatch);
        CadAssociativeHatch.Complete(hatch, boundary, tr);
        Assert.Equal(4, hatch.GetAssociatedObjectIds().Count);
        Assert.Contains(hatch.ObjectId, tr.GetObject(island[0], OpenMode.ForRead).GetPersistentReactorIds());
        var open = Assert.Throws<DomainException>(() => CadAssociativeHatch.Resolve(Spec($"[{Handles(island[0], island[1])}]"), Db, tr, Db.CurrentSpaceId));
        Assert.Equal("UNSUPPORTED_HATCH_BOUNDARY", open.Error.code);
    }

    [Fact]
    public void TextFormat()
    {
        var text = _drawing.Append(new DBText { TextString = "abc", Height = 2.5, Position = new Point3d(1, 2, 0) })[0];
        var args = Modify($$"""[{"type":"text_format","handles":["{{H(text)}}"],"width_factor":0.8,"justify":"top_right"}]""");
        Assert.Equal("width_factor,justify", Ok(CadTextFormat442.Execute(args, State, Job(args), Context)).GetProperty("text_format_changes")[0].GetProperty("change").GetString());
        Assert.Equal((0.8, TextHorizontalMode.TextRight, TextVerticalMode.TextTop, new Point3d(1, 2, 0)), Get<DBText, (double, TextHorizontalMode, TextVerticalMode, Point3d)>(text, t => (t.WidthFactor, t.HorizontalMode, t.VerticalMode, t.AlignmentPoint)));
        args = Modify($$"""[{"type":"text_format","handles":["{{H(text)}}"],"justify":"sideways"}]""");
        Refused(CadTextFormat442.Execute(args, State, Job(args), Context), "INVALID_ARGUMENT");
    }

    [Fact]
    public void AssociativeArrayAndExplode()
    {
        var line = _drawing.Line();
        var args = Modify($$"""[{"type":"associative_array","handles":["{{H(line)}}"],"rows":2,"columns":3,"row_spacing":10,"column_spacing":20}]""");
        var array = Ok(CadAssociativeArray431.Execute(args, State, Job(args), Context, _log)).GetProperty("created")[0].GetProperty("handle").GetString();
        Assert.True(line.IsErased);
        args = Modify($$"""[{"type":"associative_array","handles":["{{array}}"],"rows":1,"columns":4,"column_spacing":20}]""");
        Ok(CadAssociativeArray431.Execute(args, State, Job(args), Context, _log));
        args = Modify($$"""[{"type":"associative_array","handles":["{{array}}"],"rows":1,"columns":4}]""");
        Refused(CadAssociativeArray431.Execute(args, State, Job(args), Context, _log), "DEGENERATE_GEOMETRY");

        args = Modify($$"""[{"type":"native_explode","handles":["{{array}}"]}]""");
        var pieces = Ok(CadNativeExplode386.Execute(args, State, Job(args), Context, _log)).GetProperty("created");
        Assert.Equal(4, pieces.GetArrayLength());
        args = Modify($$"""[{"type":"native_explode","handles":["{{H(Circle(0, 1))}}"]}]""");
        Refused(CadNativeExplode386.Execute(args, State, Job(args), Context, _log), "UNSUPPORTED_ENTITY_TYPE");
    }

    [Fact]
    public void SolidImprint()
    {
        var box = new Solid3d(); box.CreateBox(10, 10, 10);
        var solid = _drawing.Append(box)[0];
        var args = Modify($$"""[{"type":"solid_imprint","handles":["{{H(solid)}}"],"source":"{{H(_drawing.Append(new Circle(new Point3d(0, 0, 5), Vector3d.ZAxis, 2))[0])}}"}]""");
        Ok(CadSolidImprintEditor393.Execute(args, State, Job(args), Context, _log));
        args = Modify($$"""[{"type":"solid_imprint","handles":["{{H(solid)}}"],"source":"{{H(Circle(50, 2))}}"}]""");
        Refused(CadSolidImprintEditor393.Execute(args, State, Job(args), Context, _log), "INVALID_GEOMETRY");
    }

    [Fact]
    public void DrawingCircleAndProfile()
    {
        var circle = Circle(0, 5);
        var args = Modify($$"""[{"type":"drawing_circle","handles":["{{H(circle)}}"],"radius":7,"center":{"x":1,"y":2,"z":0} }]""");
        Ok(DrawingCircleWriter.Execute(args, State, Job(args), Context, _log));
        Assert.Equal((7.0, new Point3d(1, 2, 0)), Get<Circle, (double, Point3d)>(circle, c => (c.Radius, c.Center)));
        args = Modify($$"""[{"type":"drawing_circle","handles":["{{H(_drawing.Line())}}"],"radius":7}]""");
        Refused(DrawingCircleWriter.Execute(args, State, Job(args), Context, _log), "UNSUPPORTED_ENTITY_TYPE");

        var polyline = new Polyline(); polyline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); polyline.AddVertexAt(1, new Point2d(10, 0), 1, 0, 0);
        var profile = _drawing.Append(polyline)[0];
        args = Modify($$"""[{"type":"drawing_profile","handles":["{{H(profile)}}"],"points":[{"x":0,"y":0,"z":0},{"x":5,"y":0,"z":0},{"x":5,"y":5,"z":0}],"closed":true}]""");
        Ok(DrawingProfileWriter.Execute(args, State, Job(args), Context, _log));
        Assert.Equal(12.5, Get<Polyline, double>(profile, p => p.Area), 9);
        args = Modify($$"""[{"type":"drawing_profile","handles":["{{H(profile)}}"],"points":[{"x":0,"y":0,"z":0},{"x":5,"y":0,"z":1}]}]""");
        Refused(DrawingProfileWriter.Execute(args, State, Job(args), Context, _log), "INVALID_GEOMETRY");
    }

    [Fact]
    public void DrawingGroups()
    {
        var (a, b) = (_drawing.Line(), _drawing.Line(20));
        var args = Structure($$"""[{"type":"create_group","name":"G1","handles":["{{H(a)}}","{{H(b)}}"]}]""");
        var group = Ok(CadDrawingGroups431.Execute(args, State, Job(args), Context, _log)).GetProperty("changes")[0].GetProperty("target").GetProperty("handle").GetString();
        Refused(CadDrawingGroups431.Execute(args, State, Job(args), Context, _log), "NAME_COLLISION");
        args = Structure($$"""[{"type":"set_group_members","name":"G1","handles":["{{H(b)}}"]}]""");
        Ok(CadDrawingGroups431.Execute(args, State, Job(args), Context, _log));
        Ok(CadDrawingGroups431.Execute(args = Structure("""[{"type":"delete_group","name":"G1"}]"""), State, Job(args), Context, _log));
        Assert.Equal(0, Get<DBDictionary, int>(Db.GroupDictionaryId, d => d.Count));
    }

    [Fact]
    public void BlockDefinitionEdits()
    {
        var (line, other) = (_drawing.Line(), _drawing.Line(20));
        var text = _drawing.Append(new DBText { TextString = "t", Position = new Point3d(0, 5, 0) })[0];
        var args = Structure($$"""[{"type":"block_from_objects","name":"B1","handles":["{{H(line)}}","{{H(text)}}"],"base_point":{"x":5,"y":0,"z":0} }]""");
        var data = Ok(CadBlockFromObjects407.Execute(args, State, Job(args), Context, _log));
        Assert.Equal(2, data.GetProperty("erased").GetArrayLength());
        args = Structure($$"""[{"type":"block_from_objects","name":"B1","handles":["{{H(other)}}"]}]""");
        Refused(CadBlockFromObjects407.Execute(args, State, Job(args), Context, _log), "NAME_COLLISION");

        var block = Get<BlockTable, ObjectId>(Db.BlockTableId, t => t["B1"]);
        args = Structure("""[{"type":"block_definition_geometry","block":"B1","scale":2,"rotation":0.5,"move":{"x":1,"y":1,"z":0} }]""");
        Ok(CadBlockDefinitionGeometry388.Execute(args, State, Job(args), Context, _log));
        args = Structure("""[{"type":"block_definition_geometry","block":"B1","scale":0}]""");
        Refused(CadBlockDefinitionGeometry388.Execute(args, State, Job(args), Context, _log), "INVALID_GEOMETRY");

        args = Structure($$"""[{"type":"block_definition_members","block":"B1","add":["{{H(other)}}"]}]""");
        Ok(CadBlockDefinitionMembers392.Execute(args, State, Job(args), Context, _log));
        var members = Get<BlockTableRecord, ObjectId[]>(block, r => r.Cast<ObjectId>().Where(id => !id.IsErased).ToArray());
        Assert.Equal(3, members.Length);
        args = Structure($$"""[{"type":"block_definition_members","block":"B1","remove":{{Handles(members)}}}]""");
        Refused(CadBlockDefinitionMembers392.Execute(args, State, Job(args), Context, _log), "INVALID_ARGUMENT");

        var member = members.Single(id => Get<DBObject, bool>(id, o => o is DBText));
        args = Structure($$"""[{"type":"block_definition_text","block":"B1","handle":"{{H(member)}}","text":"new"}]""");
        Ok(CadBlockDefinitionText391.Execute(args, State, Job(args), Context, _log));
        Assert.Equal("new", Get<DBText, string>(member, t => t.TextString));
        args = Structure($$"""[{"type":"block_definition_text","block":"B1","handle":"{{H(members.First(id => id != member))}}","text":"x"}]""");
        Refused(CadBlockDefinitionText391.Execute(args, State, Job(args), Context, _log), "UNSUPPORTED_ENTITY_TYPE");

        args = Structure("""[{"type":"rename_block_definition","block":"B1","new_name":"B2"}]""");
        Ok(CadBlockDefinitionRename349.Execute(args, State, Job(args), Context, _log));
        Assert.Equal("B2", Get<BlockTableRecord, string>(block, r => r.Name));
        Refused(CadBlockDefinitionRename349.Execute(args, State, Job(args), Context, _log), "OBJECT_NOT_FOUND");
    }

    [Fact]
    public void NestedAttribute()
    {
        ObjectId nested, attribute;
        using (var tr = Db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForWrite);
            var inner = new BlockTableRecord { Name = "IN" }; blocks.Add(inner);
            var definition = new AttributeDefinition { Tag = "NO", TextString = "1" }; inner.AppendEntity(definition);
            var outer = new BlockTableRecord { Name = "OUT" }; blocks.Add(outer);
            var reference = new BlockReference(Point3d.Origin, inner.ObjectId); nested = outer.AppendEntity(reference);
            var value = new AttributeReference(); value.SetAttributeFromBlock(definition, Matrix3d.Identity);
            attribute = reference.AttributeCollection.AppendAttribute(value, reference);
            tr.Commit();
        }
        var args = Structure($$"""[{"type":"nested_attribute","reference":"{{H(nested)}}","tag":"no","value":"42"}]""");
        Ok(CadNestedAttributeEditor393.Execute(args, State, Job(args), Context, _log));
        Assert.Equal("42", Get<AttributeReference, string>(attribute, a => a.TextString));
        args = Structure($$"""[{"type":"nested_attribute","reference":"{{H(nested)}}","tag":"XX","value":"42"}]""");
        Refused(CadNestedAttributeEditor393.Execute(args, State, Job(args), Context, _log), "OBJECT_NOT_FOUND");
    }
}
