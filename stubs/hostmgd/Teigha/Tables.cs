// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// The database itself, its symbol tables, dictionaries and layouts.
using System.Collections;
using Teigha.Colors;
using Teigha.Geometry;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

/// <summary>
/// Keeps every database object in one map keyed by handle and hands out handles in rising order.
/// Objects are added through Add, which raises the append event unless the add is quiet. Symbol
/// tables, block records, dictionaries, groups and draw order tables hold only object ids, which
/// they resolve through that map. The constructor builds the default drawing that these containers
/// start from: tables, dictionaries, standard styles, the layer "0", Model space, one paper space
/// and their layouts.
/// </summary>
public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }
public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight025 = 25, LineWeight050 = 50, LineWeight100 = 100 }
public enum DxfCode { Text = 1, ExtendedDataRegAppName = 1001, ExtendedDataAsciiString = 1000, ExtendedDataReal = 1040, ExtendedDataInteger32 = 1071 }

public readonly struct TypedValue
{
    public TypedValue(int typeCode, object? value) { TypeCode = (short)typeCode; Value = value; }
    public short TypeCode { get; }
    public object? Value { get; }
}

public sealed class ResultBuffer : List<TypedValue>, IDisposable
{
    public ResultBuffer() { }
    public ResultBuffer(params TypedValue[] values) : base(values) { }
    public TypedValue[] AsArray() => ToArray();
    /// <summary>
    /// Empty in this stub, so disposing releases nothing. In nanoCAD, a result buffer wraps native
    /// memory that is freed on Dispose.
    /// </summary>
    public void Dispose() { }
}

public readonly struct Extents3d
{
    public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
    public Point3d MinPoint { get; }
    public Point3d MaxPoint { get; }
    public static Extents3d Of(IEnumerable<Point3d> points)
    {
        double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
        bool any = false;
        foreach (var p in points) { any = true; lo[0] = Math.Min(lo[0], p.X); lo[1] = Math.Min(lo[1], p.Y); lo[2] = Math.Min(lo[2], p.Z); hi[0] = Math.Max(hi[0], p.X); hi[1] = Math.Max(hi[1], p.Y); hi[2] = Math.Max(hi[2], p.Z); }
        if (!any) throw new Runtime.Exception(ErrorStatus.InvalidInput, "No geometry.");
        return new(new Point3d(lo), new Point3d(hi));
    }
    public Extents3d Add(Extents3d other) => Of(new[] { MinPoint, MaxPoint, other.MinPoint, other.MaxPoint });
}

public sealed class Database : DisposableWrapper
{
    readonly Dictionary<long, DBObject> _objects = new();
    long _nextHandle = 1;

    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        if (!buildDefaultDrawing) return;
        var root = new DBDictionary();
        NamedObjectsDictionaryId = Add(root, ObjectId.Null);
        BlockTableId = Add(new BlockTable(), ObjectId.Null);
        LayerTableId = Add(new LayerTable(), ObjectId.Null);
        TextStyleTableId = Add(new TextStyleTable(), ObjectId.Null);
        DimStyleTableId = Add(new DimStyleTable(), ObjectId.Null);
        LinetypeTableId = Add(new LinetypeTable(), ObjectId.Null);
        ViewTableId = Add(new ViewTable(), ObjectId.Null);
        RegAppTableId = Add(new RegAppTable(), ObjectId.Null);
        LayoutDictionaryId = root.SetAt("ACAD_LAYOUT", new DBDictionary());
        GroupDictionaryId = root.SetAt("ACAD_GROUP", new DBDictionary());
        TableStyleDictionaryId = root.SetAt("ACAD_TABLESTYLE", new DBDictionary());
        MLeaderStyleDictionaryId = root.SetAt("ACAD_MLEADERSTYLE", new DBDictionary());
        Tablestyle = Table<DBDictionary>(TableStyleDictionaryId).SetAt("Standard", new TableStyle());
        MLeaderstyle = Table<DBDictionary>(MLeaderStyleDictionaryId).SetAt("Standard", new MLeaderStyle());
        var linetypes = Table<LinetypeTable>(LinetypeTableId);
        foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" }) linetypes.Add(new LinetypeTableRecord { Name = name });
        Celtype = linetypes["ByLayer"];
        Clayer = Table<LayerTable>(LayerTableId).Add(new LayerTableRecord { Name = "0", LinetypeObjectId = linetypes["Continuous"] });
        Textstyle = Table<TextStyleTable>(TextStyleTableId).Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt.shx" });
        Dimstyle = Table<DimStyleTable>(DimStyleTableId).Add(new DimStyleTableRecord { Name = "Standard" });
        Table<RegAppTable>(RegAppTableId).Add(new RegAppTableRecord { Name = "ACAD" });
        var blocks = Table<BlockTable>(BlockTableId);
        var model = blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        var paper = blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
        AddLayout("Model", model, 0);
        AddLayout("Layout1", paper, 1);
        CurrentSpaceId = model;
    }

    /// <summary>Adds a block definition named blockName that records fileName as an external reference.</summary>
    public ObjectId AttachXref(string fileName, string blockName) => Table<BlockTable>(BlockTableId).Add(new BlockTableRecord { Name = blockName, PathName = fileName, IsFromExternalReference = true });
    T Table<T>(ObjectId id) where T : DBObject => (T)Lookup(id.Handle.Value)!;
    /// <summary>Adds a layout that owns the given block record.</summary>
    public ObjectId AddLayout(string name, ObjectId block, int tabOrder)
    {
        var layout = new Layout { LayoutName = name, BlockTableRecordId = block, TabOrder = tabOrder, ModelType = Table<BlockTableRecord>(block).Name == BlockTableRecord.ModelSpace };
        var id = Table<DBDictionary>(LayoutDictionaryId).SetAt(name, layout);
        Table<BlockTableRecord>(block).LayoutId = id;
        return id;
    }

    public TransactionManager TransactionManager { get; }
    public ObjectId NamedObjectsDictionaryId { get; }
    public ObjectId BlockTableId { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId TextStyleTableId { get; }
    public ObjectId DimStyleTableId { get; }
    public ObjectId LinetypeTableId { get; }
    public ObjectId ViewTableId { get; }
    public ObjectId RegAppTableId { get; }
    public ObjectId LayoutDictionaryId { get; }
    public ObjectId GroupDictionaryId { get; }
    public ObjectId TableStyleDictionaryId { get; }
    public ObjectId MLeaderStyleDictionaryId { get; }
    public ObjectId CurrentSpaceId { get; set; }
    public ObjectId Clayer { get; set; }
    public ObjectId Celtype { get; set; }
    public ObjectId Textstyle { get; set; }
    public ObjectId Dimstyle { get; set; }
    public ObjectId Tablestyle { get; set; }
    public ObjectId MLeaderstyle { get; set; }
    public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
    public bool Measurement { get; set; } = true;
    /// <summary>True while Model space is the current space.</summary>
    public bool TileMode => CurrentSpaceId.Target is BlockTableRecord { Name: BlockTableRecord.ModelSpace };
    public string FingerprintGuid { get; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
    public string Filename { get; set; } = "";
    public IEnumerable<ObjectId> Handles => _objects.Keys.Select(h => new ObjectId(this, h));

    public event ObjectEventHandler? ObjectAppended;
    public event ObjectEventHandler? ObjectUnappended;
    public event ObjectEventHandler? ObjectReappended;
    public event ObjectEventHandler? ObjectModified;
    public event ObjectErasedEventHandler? ObjectErased;

    public bool TryGetObjectId(Handle handle, out ObjectId id)
    {
        id = _objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
        return !id.IsNull;
    }
    /// <summary>
    /// Here createIfNotFound and identifier are ignored, and an unknown handle always throws. The
    /// host instead makes a new id for an unknown handle when createIfNotFound is true.
    /// </summary>
    public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier)
        => TryGetObjectId(handle, out var id) ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Unknown handle.");

    internal DBObject? Lookup(long handle) => _objects.GetValueOrDefault(handle);
    /// <summary>Gives the object a handle in this database, owned by owner, and raises ObjectAppended (unless quiet: a part made on first read, outside any transaction).</summary>
    internal ObjectId Add(DBObject obj, ObjectId owner, bool quiet = false)
    {
        if (!obj.ObjectId.IsNull) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Object is already in a database.");
        var id = new ObjectId(this, _nextHandle++);
        obj.ObjectId = id; obj.OwnerId = owner;
        _objects[id.Handle.Value] = obj;
        if (quiet) return id;
        TransactionManager.TopTransaction?.Added(obj);
        ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        return id;
    }
    internal void Unappend(DBObject obj)
    {
        if (!_objects.Remove(obj.Handle.Value)) return;
        ObjectUnappended?.Invoke(this, new ObjectEventArgs(obj));
    }
    internal void RaiseModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
    internal void RaiseErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));
}

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
    public bool IsDependent => Name.Contains('|');
    /// <summary>An external reference's block is resolved while its file exists.</summary>
    public bool IsResolved => this is not BlockTableRecord { IsFromExternalReference: true } xref || File.Exists(xref.PathName);
}

public abstract class SymbolTable : DBObject, IEnumerable
{
    readonly List<ObjectId> _records = new();
    public ObjectId Add(SymbolTableRecord record)
    {
        if (string.IsNullOrEmpty(record.Name) || Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "Duplicate or empty record name.");
        UpgradeOpen();
        var id = Database.Add(record, ObjectId);
        _records.Add(id);
        return id;
    }
    public bool Has(string name) => Find(name) is not null;
    public bool Has(ObjectId id) => _records.Contains(id) && !id.IsErased;
    SymbolTableRecord? Find(string name) => _records.Select(id => id.Target).OfType<SymbolTableRecord>()
        .FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"No record named {name}.");
    /// <summary>The live records, as the host enumerates them: erased ones are passed over.</summary>
    public IEnumerator GetEnumerator() => _records.Where(id => !id.IsErased).ToList().GetEnumerator();
}

public sealed class BlockTable : SymbolTable { }
public sealed class LayerTable : SymbolTable { }
public sealed class TextStyleTable : SymbolTable { }
public sealed class DimStyleTable : SymbolTable { }
public sealed class LinetypeTable : SymbolTable { }
public sealed class ViewTable : SymbolTable { }
public sealed class RegAppTable : SymbolTable { }
public sealed class RegAppTableRecord : SymbolTableRecord { }

public class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";
    readonly List<ObjectId> _entities = new();
    public ObjectId AppendEntity(Entity entity)
    {
        UpgradeOpen();
        var id = Database.Add(entity, ObjectId);
        _entities.Add(id);
        return id;
    }
    /// <summary>The live entities, as the host enumerates them: erased ones are passed over.</summary>
    public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(id => !id.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public ObjectId LayoutId { get; set; }
    public bool IsLayout => !LayoutId.IsNull;
    public bool IsAnonymous => Name.StartsWith('*') && !IsLayout;
    public bool IsDynamicBlock { get; set; }
    public bool IsFromExternalReference { get; set; }
    public bool IsFromOverlayReference { get; set; }
    public string PathName { get; set; } = "";
    public Point3d Origin { get; set; }
    public UnitsValue Units { get; set; }
    public string Comments { get; set; } = "";
    public bool Explodable { get; set; } = true;
    public bool HasAttributeDefinitions => _entities.Any(id => id.Target is AttributeDefinition { IsErased: false });
    ObjectId _drawOrder;
    /// <summary>The block's draw order table, made on first use.</summary>
    public ObjectId DrawOrderTableId
    {
        get
        {
            if (_drawOrder.IsNull && !ObjectId.IsNull) { _drawOrder = Database.Add(new DrawOrderTable(), ObjectId, true); }
            return _drawOrder;
        }
    }
    internal IReadOnlyList<ObjectId> Entities => _entities;
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    public bool IsOff { get; set; }
    public bool IsFrozen { get; set; }
    public bool IsLocked { get; set; }
    public bool IsPlottable { get; set; } = true;
    public bool IsHidden { get; set; }
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    ObjectId _linetype;
    /// <summary>Continuous until set, as for a new layer.</summary>
    public ObjectId LinetypeObjectId { get => _linetype.IsNull && !ObjectId.IsNull ? ((LinetypeTable)Database.LinetypeTableId.Target!)["Continuous"] : _linetype; set => _linetype = value; }
    public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
    public Transparency Transparency { get; set; } = new(255);
    public string Description { get; set; } = "";
}

public sealed class LinetypeTableRecord : SymbolTableRecord
{
    public string AsciiDescription { get; set; } = "";
    public double PatternLength { get; set; }
    public int NumDashes { get; set; }
    public bool IsScaledToFit { get; set; }
}

public sealed class TextStyleTableRecord : SymbolTableRecord
{
    public string FileName { get; set; } = "";
    public string BigFontFileName { get; set; } = "";
    public double TextSize { get; set; }
    public double XScale { get; set; } = 1;
    public double ObliquingAngle { get; set; }
    public bool IsVertical { get; set; }
    public bool IsShapeFile { get; set; }
    public bool Annotative2 { get; set; }
}

public sealed class DimStyleTableRecord : SymbolTableRecord
{
    public double Dimscale { get; set; } = 1;
    public double Dimasz { get; set; } = 2.5;
    public double Dimtxt { get; set; } = 2.5;
    public double Dimexe { get; set; } = 1.25;
    public double Dimexo { get; set; } = 0.625;
    public double Dimgap { get; set; } = 0.625;
    public int Dimdec { get; set; } = 2;
    public ObjectId Dimtxsty { get; set; }
}

public sealed class DBDictionaryEntry
{
    public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}

public class DBDictionary : DBObject, IEnumerable
{
    readonly List<KeyValuePair<string, ObjectId>> _entries = new();
    /// <summary>Stores obj under key; an object not yet in the database is added, owned by this dictionary.</summary>
    public ObjectId SetAt(string key, DBObject obj)
    {
        UpgradeOpen();
        var id = obj.ObjectId.IsNull ? Database.Add(obj, ObjectId) : obj.ObjectId;
        _entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        _entries.Add(new(key, id));
        return id;
    }
    public bool Contains(string key) => _entries.Any(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && !e.Value.IsErased);
    public bool Contains(ObjectId id) => _entries.Any(e => e.Value == id);
    public ObjectId GetAt(string key) => _entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && !e.Value.IsErased).Value is var id && !id.IsNull ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"No entry {key}.");
    public string NameAt(ObjectId id) => _entries.First(e => e.Value == id).Key;
    public ObjectId Remove(string key) { UpgradeOpen(); var id = GetAt(key); _entries.RemoveAll(e => e.Value == id); return id; }
    public void Remove(ObjectId id) { UpgradeOpen(); _entries.RemoveAll(e => e.Value == id); }
    public int Count => _entries.Count(e => !e.Value.IsErased);
    public IEnumerator GetEnumerator() => _entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
}

public sealed class Layout : DBObject
{
    public string LayoutName { get; set; } = "";
    public bool ModelType { get; set; }
    public ObjectId BlockTableRecordId { get; set; }
    public int TabOrder { get; set; }
    public bool TabSelected { get; set; }
}

public sealed class Group : DBObject
{
    readonly List<ObjectId> _members = new();
    public string Description { get; set; } = "";
    public bool Selectable { get; set; } = true;
    public bool IsAnonymous { get; set; }
    public ObjectId[] GetAllEntityIds() => _members.Where(id => !id.IsErased).ToArray();
    public void Append(ObjectId id) { UpgradeOpen(); _members.Add(id); }
    public void Remove(ObjectId id) { UpgradeOpen(); _members.Remove(id); }
    public void Clear() { UpgradeOpen(); _members.Clear(); }
    public int NumEntities => GetAllEntityIds().Length;
}

public sealed class TableStyle : DBObject
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public double HorizontalCellMargin { get; set; } = 1.5;
    public double VerticalCellMargin { get; set; } = 1.5;
    public ObjectId TextStyle { get; set; }
    public double TextHeight { get; set; } = 2.5;
}

public sealed class MLeaderStyle : DBObject
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public double ArrowSize { get; set; } = 2.5;
    public double TextHeight { get; set; } = 2.5;
    public double LandingGap { get; set; } = 1;
    public ObjectId TextStyleId { get; set; }
    public ObjectId BlockId { get; set; }
}

/// <summary>The draw order of one block: the order in which its entities are drawn.</summary>
public sealed class DrawOrderTable : DBObject
{
    List<ObjectId> _order = new();
    IReadOnlyList<ObjectId> Members => OwnerId.Target is BlockTableRecord block ? block.Entities : Array.Empty<ObjectId>();
    /// <summary>
    /// The honorSortentsMask argument is ignored here, so the full stored order is always returned.
    /// In the host, this mask decides whether the drawing's SORTENTS setting is applied.
    /// </summary>
    public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask)
    {
        var members = Members.Where(id => !id.IsErased).ToList();
        var ordered = _order.Where(members.Contains).ToList();
        ordered.AddRange(members.Where(id => !ordered.Contains(id)));
        return new ObjectIdCollection(ordered.ToArray());
    }
    void Reorder(Func<List<ObjectId>, ObjectIdCollection, List<ObjectId>> place, ObjectIdCollection ids)
    {
        UpgradeOpen();
        var current = GetFullDrawOrder(0).ToList();
        current.RemoveAll(ids.Contains);
        _order = place(current, ids);
    }
    public void MoveToTop(ObjectIdCollection ids) => Reorder((list, moved) => { list.AddRange(moved); return list; }, ids);
    public void MoveToBottom(ObjectIdCollection ids) => Reorder((list, moved) => { list.InsertRange(0, moved); return list; }, ids);
    public void MoveAbove(ObjectIdCollection ids, ObjectId target) => Reorder((list, moved) => { list.InsertRange(list.IndexOf(target) + 1, moved); return list; }, ids);
    public void MoveBelow(ObjectIdCollection ids, ObjectId target) => Reorder((list, moved) => { list.InsertRange(list.IndexOf(target), moved); return list; }, ids);
    public bool FirstEntityIsDrawnBeforeSecond(ObjectId first, ObjectId second)
    {
        var order = GetFullDrawOrder(0);
        return order.Contains(first) && order.Contains(second) ? order.IndexOf(first) < order.IndexOf(second) : throw new Runtime.Exception(ErrorStatus.InvalidInput, "Both entities must be in the drawing order.");
    }
    public void SetRelativeDrawOrder(ObjectIdCollection ids) { UpgradeOpen(); var current = GetFullDrawOrder(0).ToList(); var slots = current.Select((id, i) => (id, i)).Where(p => ids.Contains(p.id)).Select(p => p.i).ToList(); for (int i = 0; i < slots.Count; i++) current[slots[i]] = ids[i]; _order = current; }
}

public class AbstractViewTableRecord : SymbolTableRecord
{
    public Point2d CenterPoint { get; set; }
    public double Height { get; set; } = 100;
    public double Width { get; set; } = 100;
    public Point3d Target { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public double ViewTwist { get; set; }
    public double LensLength { get; set; } = 50;
    public bool PerspectiveEnabled { get; set; }
    public bool FrontClipEnabled { get; set; }
    public bool BackClipEnabled { get; set; }
    public double FrontClipDistance { get; set; }
    public double BackClipDistance { get; set; }
    public ObjectId VisualStyleId { get; set; }
}

public sealed class ViewTableRecord : AbstractViewTableRecord
{
    /// <summary>A record that is in no database deletes itself when disposed.</summary>
    public bool AutoDelete => ObjectId.IsNull;
}
