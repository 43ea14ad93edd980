/*
 * The generic modify_structure path, for operations no specialised writer takes: layers, paper
 * layouts, block definitions, paper viewports with their clipping and lifecycle, native styles,
 * external references and the view fitted to handles. Resolve checks every operation and sorts it
 * into the group whose check runs after commit, reading only. Preview builds the expected final
 * state of edited viewports on detached copies. Apply performs the operations in request order in
 * the caller's transaction and returns one change per operation; the caller commits.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static partial class CadStructureWriter
{
    /// <summary>One resolved operation: its index, the edit, and the record it changes (null for a creation).</summary>
    internal sealed record Item(int Index, StructureEdit Edit, ObjectId Target);

    /// <summary>
    /// Each operation lands in exactly one list, chosen by its kind and, for viewports, its
    /// operation; All merges the lists back into request order by Index, the order Apply runs them
    /// in.
    /// </summary>
    internal sealed record Resolved(List<Item> Layers, List<Item> Layouts, List<Item> Blocks, List<Item> Viewports,
        List<Item> NewViewports, List<Item> ViewportLifecycle, List<Item> ViewportClipping, List<Item> NativeStyleLifecycle, List<Item> Views, List<Item> References)
    {
        /// <summary>
        /// Rebuilt and sorted on every access; Resolve reads it once per deleting operation, after
        /// adding the item, to find that deletion's target.
        /// </summary>
        public IEnumerable<Item> All => new[] { Layers, Layouts, Blocks, Viewports, NewViewports, ViewportLifecycle, ViewportClipping, NativeStyleLifecycle, Views, References }
            .SelectMany(items => items).OrderBy(item => item.Index);
    }

    /// <summary>Viewports: detached copies holding each set_viewport's expected final state. ViewportLifecycle: the viewport each deletion erases.</summary>
    internal sealed record Planned(Dictionary<int, Viewport> Viewports, Dictionary<int, ObjectId> ViewportLifecycle);

    /// <summary>
    /// Every refusal of this writer is built here, with a code, a message and optional details.
    /// </summary>
    static DomainException Fail(string code, string message, object? details = null) => new(code, message, false, details);

    /// <summary>The live object a handle names: OBJECT_NOT_FOUND for an unknown handle, OBJECT_ERASED for an erased one.</summary>
    internal static ObjectId Find(Database db, string handle)
    {
        // The normalised handle is parsed as hexadecimal, so a normalised 1A names handle 26.
        var normalized = Validation.NormalizeHandle(handle);
        if (!db.TryGetObjectId(new Handle(Convert.ToInt64(normalized, 16)), out var id) || id.IsNull || !id.IsValid)
            throw Fail("OBJECT_NOT_FOUND", "Handle was not found in this document.", new { handle = normalized });
        // Reached only for a valid id, so an erased object gets its own code instead of
        // OBJECT_NOT_FOUND.
        if (id.IsErased || id.IsEffectivelyErased) throw Fail("OBJECT_ERASED", "The object has been erased.", new { handle = normalized });
        return id;
    }

    static void Name(string? name, int index)
    {
        // Null, empty and all-space names fail, as do a name with a leading space and one holding
        // a slash such as A/B; Level 1 passes.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name != name.Trim() || name.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0)
            throw Fail("INVALID_ARGUMENT", "A name is 1-255 characters without <>/\\\":;?*|,=` or surrounding spaces.", new { index, name });
    }

    /// <summary>
    /// Reads only: each operation is checked in request order against the database and, through
    /// claimed and deleted, against the earlier operations of the batch, so two creations of one
    /// name or an edit after a deletion are refused before anything is written.
    /// </summary>
    internal static Resolved Resolve(StructureWriteArguments args, Database db, Transaction tr, Action cancel, Action<string>? warn)
    {
        if (args.Operations.Length == 0) throw Fail("INVALID_ARGUMENT", "operations must hold at least one operation.");
        var r = new Resolved(new(), new(), new(), new(), new(), new(), new(), new(), new(), new());
        // Names created or given by earlier operations of the batch, by kind, and records the batch deletes.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var deleted = new HashSet<ObjectId>();
        // Keys join kind and name case-insensitively: layer|Walls and layer|WALLS conflict, while
        // a layer and a block both named Walls do not. Styles use their own kind, drawing
        // references claim block and images claim image.
        void Claim(string kind, string name, int index)
        { if (!claimed.Add(kind + "|" + name)) throw Fail("NAME_CONFLICT", "Two operations of the batch claim one name.", new { index, name }); }
        // Only records that a delete_layout, delete_viewport or delete_style earlier in the batch
        // targeted are refused; creations return ObjectId.Null and pass.
        ObjectId Live(ObjectId id, int index)
        { if (deleted.Contains(id)) throw Fail("INVALID_OPERATION_ORDER", "A record deleted earlier in the batch cannot be changed again.", new { index }); return id; }
        for (var i = 0; i < args.Operations.Length; i++)
        {
            cancel();
            var op = args.Operations[i];
            switch (op)
            {
                case LayerEdit e: r.Layers.Add(new(i, e, Live(Layer(e, db, tr, i, Claim), i))); break;
                case StructureLifecycleEdit e: r.Layouts.Add(new(i, e, Live(Layout(args, e, db, tr, i, cancel, Claim), i))); break;
                case BlockEdit e: r.Blocks.Add(new(i, e, Live(Block(e, db, tr, i, Claim), i))); break;
                // The sheet lookup is skipped when an earlier operation claimed the layout name,
                // which a layout rename does as well; the new viewport's item has no target, so it
                // bypasses Live.
                case ViewportEdit { Operation: "create_viewport" } e: r.NewViewports.Add(new(i, e, NewViewport(e, db, tr, i, claimed.Contains("layout|" + e.Layout)))); break;
                case ViewportEdit e:
                    // Every other viewport operation passes Live, so touching a viewport deleted
                    // earlier fails; set_viewport goes to Viewports, delete_viewport to
                    // ViewportLifecycle and any other operation name to ViewportClipping.
                    var viewport = Live(Viewport(e, db, tr, i), i);
                    (e.Operation switch { "set_viewport" => r.Viewports, "delete_viewport" => r.ViewportLifecycle, _ => r.ViewportClipping }).Add(new(i, e, viewport));
                    break;
                // References only create, so their Null target skips Live.
                case ExternalReferenceEdit e: r.References.Add(new(i, e, Reference(e, db, tr, i, Claim))); break;
                case NativeStyleEdit e: r.NativeStyleLifecycle.Add(new(i, e, Live(Style(e, db, tr, i, cancel, Claim), i))); break;
                case ViewFitEdit e:
                    // checkedFit starts false and only an implementation of CheckFit sets it;
                    // while it stays false every fit_view is refused here.
                    bool checkedFit = false; CheckFit(e, db, tr, cancel, ref checkedFit);
                    if (!checkedFit) throw Fail("UNSUPPORTED_EDIT", "View fitting is not available in this build.", new { index = i });
                    r.Views.Add(new(i, e, ObjectId.Null)); break;
                default: throw Fail("UNSUPPORTED_EDIT", "No writer takes this structure operation.", new { index = i, operation = op.Operation });
            }
            // The item just added is found by its index and its target recorded, so later
            // operations on that record fail in Live.
            if (op.Operation is "delete_layout" or "delete_viewport" or "delete_style") deleted.Add(r.All.First(item => item.Index == i).Target);
        }
        // Only a warning: viewport operations are not checked against the layout deletions,
        // whichever order they take in the batch.
        if (r.Layouts.Any(item => item.Edit.Operation == "delete_layout") && r.Viewports.Concat(r.NewViewports).Any())
            warn?.Invoke("LAYOUT_DELETION_ORDER: Viewport operations of this batch are checked against the layouts as they stood before it.");
        return r;
    }

    static ObjectId Layer(LayerEdit e, Database db, Transaction tr, int i, Action<string, string, int> claim)
    {
        var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // Color, linetype and name are checked before the create/update split, so they hold for
        // both; a null color passes, while 0 and 256 fail.
        if (e.Color is not null and not (>= 1 and <= 255)) throw Fail("INVALID_ARGUMENT", "A layer color is an ACI index 1-255.", new { index = i });
        if (e.Linetype is { } type && !((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Has(type))
            throw Fail("LINETYPE_UNAVAILABLE", "Linetype does not exist.", new { index = i, linetype = type });
        Name(e.Name, i);
        if (e.Operation == "create_layer")
        {
            if (table.Has(e.Name)) throw Fail("NAME_CONFLICT", "A layer with that name exists.", new { index = i, name = e.Name });
            // Creations return ObjectId.Null, which Apply reads as a request for a new record.
            claim("layer", e.Name, i); return ObjectId.Null;
        }
        if (!table.Has(e.Name)) throw Fail("OBJECT_NOT_FOUND", "Layer does not exist.", new { index = i, layer = e.Name });
        var record = (LayerTableRecord)tr.GetObject(table[e.Name], OpenMode.ForRead);
        if (record.IsDependent) throw Fail("LAYER_UNAVAILABLE", "An external reference's layer cannot be changed.", new { index = i, layer = e.Name });
        if (e.Frozen == true && record.ObjectId == db.Clayer) throw Fail("INVALID_ARGUMENT", "The current layer cannot be frozen.", new { index = i, layer = e.Name });
        // A case-only rename such as walls to Walls skips the free-name check and the claim, yet
        // Apply still writes the new spelling.
        if (e.NewName is { } newName && !string.Equals(newName, e.Name, StringComparison.OrdinalIgnoreCase))
        {
            Name(newName, i);
            if (e.Name == "0" || table.Has(newName)) throw Fail("NAME_CONFLICT", "Layer 0 keeps its name, and the new name must be free.", new { index = i, name = newName });
            claim("layer", newName, i);
        }
        return record.ObjectId;
    }

    static ObjectId Layout(StructureWriteArguments args, StructureLifecycleEdit e, Database db, Transaction tr, int i, Action cancel, Action<string, string, int> claim)
    {
        // Deletion is checked entirely by CadEmptyLayoutDeletionWriter, with no name check or
        // claim here.
        if (e.Operation == "delete_layout") return CadEmptyLayoutDeletionWriter.Resolve(args, e, db, tr, cancel).Layout;
        var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        Name(e.Name, i);
        if (e.Operation == "create_layout")
        {
            if (layouts.Contains(e.Name)) throw Fail("NAME_CONFLICT", "A layout with that name exists.", new { index = i, name = e.Name });
            claim("layout", e.Name, i); return ObjectId.Null;
        }
        if (!layouts.Contains(e.Name)) throw Fail("OBJECT_NOT_FOUND", "No layout has that name.", new { index = i, layout = e.Name });
        var layout = (Layout)tr.GetObject(layouts.GetAt(e.Name), OpenMode.ForRead);
        if (layout.ModelType) throw Fail("OUT_OF_SCOPE", "The Model layout keeps its name.", new { index = i });
        // Any operation other than create_layout and delete_layout is treated as a rename, and
        // Name refuses a null NewName before the ! uses below.
        Name(e.NewName, i);
        // Renaming a layout to a case variant of its own name passes, since the entry found is
        // that same layout.
        if (layouts.Contains(e.NewName!) && !string.Equals(e.NewName, e.Name, StringComparison.OrdinalIgnoreCase))
            throw Fail("NAME_CONFLICT", "A layout with the new name exists.", new { index = i, name = e.NewName });
        claim("layout", e.NewName!, i);
        return layout.ObjectId;
    }

    static ObjectId Block(BlockEdit e, Database db, Transaction tr, int i, Action<string, string, int> claim)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Checked before the name, for creation and update alike; a null origin passes.
        if (e.Origin is { } o && !new[] { o.X, o.Y, o.Z }.All(double.IsFinite)) throw Fail("INVALID_ARGUMENT", "The base point is not finite.", new { index = i });
        Name(e.Name, i);
        if (e.Operation == "create_block")
        {
            // A leading * is refused for new names; an existing anonymous definition is refused
            // below.
            if (e.Name.StartsWith('*') || table.Has(e.Name)) throw Fail("NAME_CONFLICT", "A block with that name exists or the name is reserved.", new { index = i, name = e.Name });
            claim("block", e.Name, i); return ObjectId.Null;
        }
        if (!table.Has(e.Name)) throw Fail("OBJECT_NOT_FOUND", "No block definition has that name.", new { index = i, block = e.Name });
        var block = (BlockTableRecord)tr.GetObject(table[e.Name], OpenMode.ForRead);
        if (block.IsLayout || block.IsAnonymous || block.IsFromExternalReference || block.IsDependent)
            throw Fail("OUT_OF_SCOPE", "Only local named block definitions are edited.", new { index = i, block = e.Name });
        return block.ObjectId;
    }

    static bool Drawing(ExternalReferenceEdit e) => Path.GetExtension(e.Path).Equals(".dwg", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Defaults to the file name without extension: site.dwg gives site.
    /// </summary>
    static string ReferenceName(ExternalReferenceEdit e) => e.Name ?? Path.GetFileNameWithoutExtension(e.Path);

    /// <summary>An existing drawing or image file by its full path, and a name free among block definitions (a drawing) or images.</summary>
    static ObjectId Reference(ExternalReferenceEdit e, Database db, Transaction tr, int i, Action<string, string, int> claim)
    {
        // The file must exist when the batch is resolved; a relative path fails even if it would
        // resolve.
        if (!Path.IsPathRooted(e.Path) || !File.Exists(e.Path)) throw Fail("OBJECT_NOT_FOUND", "path names no existing file by its full path.", new { index = i, path = e.Path });
        if (!Drawing(e) && Path.GetExtension(e.Path).ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff" or ".gif"))
            throw Fail("INVALID_ARGUMENT", "path names a .dwg drawing or a raster image.", new { index = i, path = e.Path });
        // Only X and Y of the position are checked, matching Apply, which places at Z = 0.
        if (!double.IsFinite(e.Position.X) || !double.IsFinite(e.Position.Y) || !Positive(e.Scale)) throw Fail("INVALID_ARGUMENT", "The position is finite and the scale positive.", new { index = i });
        var name = ReferenceName(e); Name(name, i);
        var images = RasterImageDef.GetImageDictionary(db);
        // Drawings compete with block definitions, images with the image dictionary; while that
        // dictionary is absent every image name is free.
        if (Drawing(e) ? ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Has(name) : !images.IsNull && ((DBDictionary)tr.GetObject(images, OpenMode.ForRead)).Contains(name))
            throw Fail("NAME_CONFLICT", "A block definition or image with that name exists.", new { index = i, name });
        // A drawing claims a block name, so a create_block of the same name elsewhere in the batch
        // conflicts with it.
        claim(Drawing(e) ? "block" : "image", name, i); return ObjectId.Null;
    }

    /// <summary>A paper layout's block, by layout name.</summary>
    static ObjectId Sheet(Database db, Transaction tr, string? name, int i)
    {
        var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        // The Model layout counts as missing, so only paper layouts resolve; the result is the
        // layout's block record.
        if (name is null || !layouts.Contains(name) || ((Layout)tr.GetObject(layouts.GetAt(name), OpenMode.ForRead)) is not { ModelType: false } layout)
            throw Fail("OBJECT_NOT_FOUND", "No paper layout has that name.", new { index = i, layout = name });
        return layout.BlockTableRecordId;
    }

    /// <summary>
    /// Null passes, so optional values stay optional; zero, negatives, NaN and infinities fail.
    /// Finite treats a null point the same way.
    /// </summary>
    static bool Positive(double? value) => value is null || double.IsFinite(value.Value) && value > 0;
    static bool Finite(Point3? p) => p is null || double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

    /// <summary>A new viewport's sheet exists, or an earlier operation of the batch creates it (created).</summary>
    static ObjectId NewViewport(ViewportEdit e, Database db, Transaction tr, int i, bool created)
    {
        // A sheet created earlier in the batch cannot be looked up yet; Apply calls Sheet again
        // once the layout exists.
        if (!created) Sheet(db, tr, e.Layout, i);
        // Unlike edits of existing viewports, creation needs all five geometry values.
        if (e.Center is null || e.ViewCenter is null || e.Width is null || e.Height is null || e.ViewHeight is null
            || !Positive(e.Width) || !Positive(e.Height) || !Positive(e.ViewHeight) || !Finite(e.Center) || !Finite(e.ViewCenter))
            throw Fail("INVALID_ARGUMENT", "A new viewport needs a finite center and view center and positive width, height and view height.", new { index = i });
        return ObjectId.Null;
    }

    static ObjectId Viewport(ViewportEdit e, Database db, Transaction tr, int i)
    {
        var id = Find(db, e.Handle ?? throw Fail("INVALID_ARGUMENT", "handle names the viewport.", new { index = i }));
        // The viewport must sit directly in a paper layout's block; viewports in model space or
        // inside block definitions are refused.
        if (tr.GetObject(id, OpenMode.ForRead) is not Viewport viewport || tr.GetObject(viewport.OwnerId, OpenMode.ForRead) is not BlockTableRecord { IsLayout: true } sheet
            || ((Layout)tr.GetObject(sheet.LayoutId, OpenMode.ForRead)).ModelType)
            throw Fail("OUT_OF_SCOPE", "The handle names no paper viewport.", new { index = i, handle = e.Handle });
        if (viewport.Number == 1) throw Fail("OUT_OF_SCOPE", "The sheet's own viewport is not edited.", new { index = i, handle = e.Handle });
        if (!Positive(e.Width) || !Positive(e.Height) || !Positive(e.ViewHeight) || !Finite(e.Center) || !Finite(e.ViewCenter))
            throw Fail("INVALID_ARGUMENT", "Viewport sizes are positive and points finite.", new { index = i });
        // Only a clip_viewport with a boundary checks it; a clip_viewport without one passes and
        // in Apply turns clipping off.
        if (e.Operation == "clip_viewport" && e.Boundary is { } boundary
            && (tr.GetObject(Find(db, boundary), OpenMode.ForRead) is not Polyline { Closed: true } outline || outline.OwnerId != viewport.OwnerId))
            throw Fail("INVALID_ARGUMENT", "A clipping boundary is a closed polyline of the viewport's sheet.", new { index = i, boundary });
        return id;
    }

    /// <summary>Where styles of a kind live: a symbol table or a dictionary, and the current style of that kind.</summary>
    static (ObjectId Container, ObjectId Current) Styles(Database db, string kind, int i) => kind switch
    {
        "text" => (db.TextStyleTableId, db.Textstyle),
        "dimension" => (db.DimStyleTableId, db.Dimstyle),
        "table" => (db.TableStyleDictionaryId, db.Tablestyle),
        "mleader" => (db.MLeaderStyleDictionaryId, db.MLeaderstyle),
        _ => throw Fail("INVALID_ARGUMENT", "kind is text, dimension, table or mleader.", new { index = i, kind }),
    };

    static ObjectId StyleId(Database db, Transaction tr, string kind, string name, int i)
    {
        var container = tr.GetObject(Styles(db, kind, i).Container, OpenMode.ForRead);
        // Absent names give ObjectId.Null rather than an error, for callers to test IsNull.
        return container switch
        {
            SymbolTable table when table.Has(name) => table[name],
            DBDictionary dictionary when dictionary.Contains(name) => dictionary.GetAt(name),
            _ => ObjectId.Null,
        };
    }

    static ObjectId Style(NativeStyleEdit e, Database db, Transaction tr, int i, Action cancel, Action<string, string, int> claim)
    {
        // Resolving the kind first refuses an unknown kind before any name check; text and
        // dimension styles live in symbol tables, table and mleader styles in dictionaries.
        var (_, current) = Styles(db, e.Kind, i);
        Name(e.Name, i);
        var id = StyleId(db, tr, e.Kind, e.Name, i);
        if (e.Operation == "create_style")
        {
            if (!id.IsNull) throw Fail("NAME_CONFLICT", "A style of that kind and name exists.", new { index = i, name = e.Name });
            // From is checked only when given; without it Apply copies Standard for text and
            // dimension styles and starts table and mleader styles as new objects.
            if (e.From is { } from && StyleId(db, tr, e.Kind, from, i).IsNull) throw Fail("OBJECT_NOT_FOUND", "The style to copy does not exist.", new { index = i, from });
            claim(e.Kind, e.Name, i); return ObjectId.Null;
        }
        if (id.IsNull) throw Fail("OBJECT_NOT_FOUND", "No style of that kind has that name.", new { index = i, name = e.Name });
        if (string.Equals(e.Name, "Standard", StringComparison.OrdinalIgnoreCase) || e.Name.Contains('|'))
            throw Fail("OUT_OF_SCOPE", "The Standard style and external styles keep their name and stay.", new { index = i, name = e.Name });
        // rename_style returns here; every other operation reaching the lines below is treated as
        // a deletion.
        if (e.Operation == "rename_style")
        {
            Name(e.NewName, i);
            if (!StyleId(db, tr, e.Kind, e.NewName!, i).IsNull) throw Fail("NAME_CONFLICT", "A style with the new name exists.", new { index = i, name = e.NewName });
            claim(e.Kind, e.NewName!, i); return id;
        }
        if (id == current) throw Fail("STYLE_IN_USE", "The current style cannot be deleted.", new { index = i, name = e.Name });
        // The scan stops at the first user, whose handle goes into the details.
        if (Users(db, tr, id, cancel) is { } user)
            throw Fail("STYLE_IN_USE", "Objects still use the style.", new { index = i, name = e.Name, handle = Validation.NormalizeHandle(user.Handle.ToString()) });
        return id;
    }

    /// <summary>The first live object that refers to a style: an entity of any block, or another style.</summary>
    static DBObject? Users(Database db, Transaction tr, ObjectId style, Action cancel)
    {
        // Every check runs whatever the style kind, comparing the one id against each field.
        bool Uses(DBObject o) => o switch
        {
            DBText t => t.TextStyleId == style, MText t => t.TextStyleId == style, Dimension d => d.DimensionStyle == style,
            FeatureControlFrame f => f.DimensionStyle == style, Table t => t.TableStyle == style,
            DimStyleTableRecord d => d.Dimtxsty == style, TableStyle t => t.TextStyle == style, MLeaderStyle m => m.TextStyleId == style,
            _ => false,
        };
        // Dictionaries give their entry values; symbol tables and block records enumerate
        // ObjectIds directly; any other object gives none.
        IEnumerable<ObjectId> Members(ObjectId container) => tr.GetObject(container, OpenMode.ForRead) switch
        {
            DBDictionary d => d.Cast<DBDictionaryEntry>().Select(e => e.Value), System.Collections.IEnumerable items => items.Cast<ObjectId>(), _ => [],
        };
        // Covers every entity of every block record, model space, layouts and definitions alike,
        // plus dimension, table and mleader styles, which can point at a text style.
        var ids = Members(db.BlockTableId).SelectMany(Members).Concat(Members(db.DimStyleTableId))
            .Concat(Members(db.TableStyleDictionaryId)).Concat(Members(db.MLeaderStyleDictionaryId));
        foreach (var id in ids)
        {
            cancel();
            // Erased ids are skipped; cancel runs before each object, since the scan grows with
            // the drawing.
            if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is var o && Uses(o)) return o;
        }
        return null;
    }

    static void SetViewport(Viewport viewport, ViewportEdit e)
    {
        // Only non-null fields are written; creation, set_viewport and Preview all share this.
        if (e.Center is { } c) viewport.CenterPoint = new Point3d(c.X, c.Y, c.Z);
        if (e.Width is { } w) viewport.Width = w;
        if (e.Height is { } h) viewport.Height = h;
        if (e.ViewCenter is { } v) viewport.ViewCenter = new Point2d(v.X, v.Y);
        if (e.ViewHeight is { } vh) viewport.ViewHeight = vh;
        if (e.Locked is { } locked) viewport.Locked = locked;
        if (e.On is { } on) viewport.On = on;
    }

    /// <summary>
    /// Reads only: each set_viewport's viewport is cloned, and the clone, never added to the
    /// database, gets the requested values, is kept by operation index and is also collected in
    /// additions. Deletions are only mapped from index to target viewport.
    /// </summary>
    internal static Planned Preview(StructureWriteArguments args, Resolved resolved, Transaction tr, Database db,
        List<DBObject> additions, Action cancel, Action<string> phase)
    {
        var viewports = new Dictionary<int, Viewport>();
        foreach (var item in resolved.Viewports)
        {
            cancel();
            var expected = (Viewport)tr.GetObject(item.Target, OpenMode.ForRead).Clone();
            additions.Add(expected);
            SetViewport(expected, (ViewportEdit)item.Edit);
            viewports.Add(item.Index, expected);
        }
        phase("structure_preview_complete");
        return new Planned(viewports, resolved.ViewportLifecycle.ToDictionary(item => item.Index, item => item.Target));
    }

    /// <summary>
    /// Walks resolved.All in request order, checking cancellation before each operation, and
    /// records one StructureChange per operation through Change or, for a view fit, directly.
    /// </summary>
    internal static ModifiedStructure Apply(StructureWriteArguments args, Resolved resolved, Planned planned, Transaction tr,
        Database db, WriteJob job, Action<string> phase, List<string> documentation, List<DBObject> additions)
    {
        var changes = new List<StructureChange>(); var created = new List<EntityRef>(); var erased = new List<EntityRef>(); var views = new List<CameraView>();
        // References carry the bridge and document of the request with the normalised handle.
        EntityRef Ref(ObjectId id) => new(args.BridgeId, args.DocumentId, Validation.NormalizeHandle(id.Handle.ToString()));
        void Change(Item item, ObjectId id, string kind, string? name, bool isNew = false)
        {
            changes.Add(new StructureChange(item.Index, item.Edit.Operation, Ref(id), kind, name, isNew));
            if (isNew) created.Add(Ref(id));
            // Any operation whose name starts with delete_ also lists its target as erased.
            if (item.Edit.Operation.StartsWith("delete_", StringComparison.Ordinal)) erased.Add(Ref(id));
        }
        ObjectId Add(ObjectId container, DBObject value, string name)
        {
            // Symbol tables add the record under the name it carries; dictionaries store the value
            // under name, so the name argument matters only there.
            var id = tr.GetObject(container, OpenMode.ForWrite) switch
            {
                SymbolTable table => table.Add((SymbolTableRecord)value),
                DBDictionary dictionary => dictionary.SetAt(name, value),
                _ => throw new InvalidOperationException(),
            };
            tr.AddNewlyCreatedDBObject(value, true);
            return id;
        }
        foreach (var item in resolved.All)
        {
            job.CheckCancellation();
            switch (item.Edit)
            {
                case LayerEdit e:
                {
                    // A null target means creation: the new record gets its name now and joins the
                    // layer table through Add in the Change call below.
                    var record = item.Target.IsNull ? new LayerTableRecord { Name = e.Name } : (LayerTableRecord)tr.GetObject(item.Target, OpenMode.ForWrite);
                    if (e.NewName is { } newName) record.Name = newName;
                    if (e.Color is { } color) record.Color = Color.FromColorIndex(ColorMethod.ByAci, color);
                    if (e.Linetype is { } type) record.LinetypeObjectId = ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead))[type];
                    else if (item.Target.IsNull) record.LinetypeObjectId = ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead))["Continuous"];
                    if (e.Off is { } off) record.IsOff = off;
                    if (e.Frozen is { } frozen) record.IsFrozen = frozen;
                    if (e.Locked is { } locked) record.IsLocked = locked;
                    if (e.Plottable is { } plottable) record.IsPlottable = plottable;
                    // The reported name is record.Name, so after a rename it is the new one.
                    Change(item, item.Target.IsNull ? Add(db.LayerTableId, record, e.Name) : item.Target, "layer", record.Name, item.Target.IsNull);
                    break;
                }
                case StructureLifecycleEdit { Operation: "delete_layout" } e:
                    // The layout deletion is resolved again against the state the earlier
                    // operations of the batch left.
                    CadEmptyLayoutDeletionWriter.Erase(CadEmptyLayoutDeletionWriter.Resolve(args, e, db, tr, job.CheckCancellation), db, tr);
                    Change(item, item.Target, "layout", e.Name);
                    break;
                case StructureLifecycleEdit { Operation: "create_layout" } e:
                {
                    var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForWrite);
                    var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Picks the first free paper-space block name by counting up from 0: if the
                    // names ending in 0 and 1 exist, n becomes 2.
                    var n = 0; while (blocks.Has(BlockTableRecord.PaperSpace + n)) n++;
                    var block = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n };
                    Add(db.BlockTableId, block, block.Name);
                    // TabOrder takes the entry count before the add: with Model and two sheets the
                    // new layout gets 3.
                    var layout = new Layout { LayoutName = e.Name, BlockTableRecordId = block.ObjectId, TabOrder = layouts.Count };
                    Add(db.LayoutDictionaryId, layout, e.Name);
                    // The back link from block to layout can be set only once the layout has its
                    // id.
                    block.LayoutId = layout.ObjectId;
                    Change(item, layout.ObjectId, "layout", e.Name, true);
                    break;
                }
                case StructureLifecycleEdit e:
                {
                    var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForWrite);
                    var layout = (Layout)tr.GetObject(item.Target, OpenMode.ForWrite);
                    // The dictionary is keyed by layout name, so a rename removes the entry and
                    // adds it again under the new name.
                    layouts.Remove(item.Target); layout.LayoutName = e.NewName!; layouts.SetAt(e.NewName!, layout);
                    Change(item, item.Target, "layout", e.NewName);
                    break;
                }
                case BlockEdit e:
                {
                    var block = item.Target.IsNull ? new BlockTableRecord { Name = e.Name } : (BlockTableRecord)tr.GetObject(item.Target, OpenMode.ForWrite);
                    if (e.Origin is { } o) block.Origin = new Point3d(o.X, o.Y, o.Z);
                    if (e.Comments is { } comments) block.Comments = comments;
                    if (e.Explodable is { } explodable) block.Explodable = explodable;
                    Change(item, item.Target.IsNull ? Add(db.BlockTableId, block, e.Name) : item.Target, "block", e.Name, item.Target.IsNull);
                    break;
                }
                case ViewportEdit { Operation: "create_viewport" } e:
                {
                    // The sheet is looked up here, at apply time, so a layout created earlier in
                    // the batch is found.
                    var sheet = (BlockTableRecord)tr.GetObject(Sheet(db, tr, e.Layout, item.Index), OpenMode.ForWrite);
                    // One above the highest number on the sheet, erased objects left out: numbers
                    // 1 and 3 give 4, and a sheet with no viewport gives 2.
                    var number = sheet.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Viewport>().Select(v => v.Number).DefaultIfEmpty(1).Max() + 1;
                    var viewport = new Viewport { Number = number };
                    SetViewport(viewport, e);
                    sheet.AppendEntity(viewport); tr.AddNewlyCreatedDBObject(viewport, true);
                    Change(item, viewport.ObjectId, "viewport", e.Layout, true);
                    break;
                }
                case ViewportEdit e:
                {
                    var viewport = (Viewport)tr.GetObject(item.Target, OpenMode.ForWrite);
                    if (e.Operation == "delete_viewport") viewport.Erase();
                    else if (e.Operation == "set_viewport") SetViewport(viewport, e);
                    else { viewport.NonRectClipEntityId = e.Boundary is { } b ? Find(db, b) : ObjectId.Null; viewport.NonRectClipOn = e.Boundary is not null; }
                    Change(item, item.Target, "viewport", null);
                    break;
                }
                case NativeStyleEdit e:
                {
                    var (container, _) = Styles(db, e.Kind, item.Index);
                    if (e.Operation == "create_style")
                    {
                        // Text and dimension styles copy Standard when From is absent; table and
                        // mleader styles then start as new objects.
                        var from = e.From ?? (e.Kind is "table" or "mleader" ? null : "Standard");
                        var style = from is null ? e.Kind == "table" ? new TableStyle() : new MLeaderStyle()
                            : tr.GetObject(StyleId(db, tr, e.Kind, from, item.Index), OpenMode.ForRead).Clone() as DBObject ?? throw new InvalidOperationException();
                        Rename(style, e.Name);
                        Change(item, Add(container, style, e.Name), e.Kind + "_style", e.Name, true);
                        break;
                    }
                    var target = tr.GetObject(item.Target, OpenMode.ForWrite);
                    var dictionary = tr.GetObject(container, OpenMode.ForRead) as DBDictionary;
                    // Dictionary styles leave their dictionary on delete and rename alike, and a
                    // rename adds them back under the new key; symbol-table styles are renamed in
                    // place.
                    if (dictionary is not null) { dictionary.UpgradeOpen(); dictionary.Remove(item.Target); }
                    if (e.Operation == "delete_style") target.Erase();
                    else { Rename(target, e.NewName!); dictionary?.SetAt(e.NewName!, target); }
                    Change(item, item.Target, e.Kind + "_style", e.Operation == "delete_style" ? e.Name : e.NewName);
                    break;
                }
                case ExternalReferenceEdit e:
                {
                    // A drawing becomes an external reference block placed by a BlockReference; an image a definition placed by a RasterImage.
                    var at = new Point3d(e.Position.X, e.Position.Y, 0); Entity placed;
                    // AttachXref gives the definition's id; the reference is placed at the
                    // position with a uniform scale.
                    if (Drawing(e)) placed = new BlockReference(at, db.AttachXref(e.Path, ReferenceName(e))) { ScaleFactors = new Scale3d(e.Scale) };
                    else
                    {
                        var images = RasterImageDef.GetImageDictionary(db);
                        var image = new RasterImageDef { SourceFileName = e.Path }; additions.Add(image);
                        // The image dictionary is created for the first image of the drawing.
                        Add(images.IsNull ? RasterImageDef.CreateImageDictionary(db) : images, image, ReferenceName(e));
                        // The orientation puts the image origin at the position, with X and Y axes
                        // of length Scale.
                        placed = new RasterImage { ImageDefId = image.ObjectId, Orientation = new CoordinateSystem3d(at, new Vector3d(e.Scale, 0, 0), new Vector3d(0, e.Scale, 0)) };
                    }
                    additions.Add(placed);
                    ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(placed); tr.AddNewlyCreatedDBObject(placed, true);
                    Change(item, placed.ObjectId, "external_reference", ReferenceName(e), true);
                    break;
                }
                case ViewFitEdit e:
                {
                    // view starts null and only an implementation of ApplyFit sets it.
                    CameraView? view = null; ApplyFit(args, e, db, job.CheckCancellation, ref view);
                    views.Add(view ?? throw Fail("UNSUPPORTED_EDIT", "View fitting is not available in this build.", new { index = item.Index }));
                    changes.Add(new StructureChange(item.Index, e.Operation, new EntityRef(args.BridgeId, args.DocumentId, "0"), "view", null));
                    break;
                }
            }
        }
        phase("structure_apply_complete");
        // Empty created, erased and view lists come back as null rather than as empty arrays.
        return new ModifiedStructure(args.OperationId, "committed", false, changes.ToArray(), "single_command",
            created.Count == 0 ? null : created.ToArray(), erased.Count == 0 ? null : erased.ToArray(), views.Count == 0 ? null : views.ToArray());
    }

    static void Rename(DBObject style, string name)
    {
        // Only symbol table records, table styles and mleader styles get a name; any other object
        // passes unchanged.
        switch (style)
        {
            case SymbolTableRecord record: record.Name = name; break;
            case TableStyle table: table.Name = name; break;
            case MLeaderStyle leader: leader.Name = name; break;
        }
    }

    // The view fitting lives in CadStructureWriterViewFit.cs, with CameraObjectFraming; until it is
    // in the build, fit_view is refused as unsupported.
    static partial void CheckFit(ViewFitEdit edit, Database db, Transaction tr, Action cancel, ref bool supported);
    static partial void ApplyFit(StructureWriteArguments args, ViewFitEdit edit, Database db, Action cancel, ref CameraView? view);
}
