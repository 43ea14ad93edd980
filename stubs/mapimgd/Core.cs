// Stands in for nanoCAD's managed API (Multicad): nanoCAD is not on these machines.
// MultiCAD objects of a drawing live in its McStore. An id names the drawing, a key (the handle of
// the database object it stands for, or a negative number for an object without one) and, for a
// face, edge or vertex of a body, the gs marker. An undo point snapshots the store's objects field
// by field beside a Teigha transaction and puts both back on Undo.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using HostMgd.ApplicationServices;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using Teigha.DatabaseServices;

namespace Multicad
{
    [System.Text.Json.Serialization.JsonConverter(typeof(McObjectIdJson))]
    public readonly struct McObjectId : IEquatable<McObjectId>
    {
        internal readonly int Doc;
        internal readonly long Key;
        /// <summary>0 for an object, 1 face, 2 edge, 3 vertex.</summary>
        internal readonly byte Sub;
        internal McObjectId(int doc, long key, byte sub = 0, long marker = 0) { Doc = doc; Key = key; Sub = sub; GsMarker = marker; }
        public static McObjectId Null => default;
        public bool IsNull => Doc == 0;
        public bool IsFace => Sub == 1;
        public bool IsEdge => Sub == 2;
        public bool IsVertex => Sub == 3;
        public long GsMarker { get; }
        internal McStore? Store => McStore.Of(Doc);
        /// <summary>The handle of the database object this id stands for, 0 when there is none.</summary>
        public long Handle => Sub != 0 ? 0 : Key > 0 ? Key : GetObject() is McEntity { EntityId: { IsNull: false } e } ? e.Handle.Value : 0;
        public McObjectId ParentId => GetParentId(false);
        public McObjectId GetParentId(bool x) => Sub != 0 ? new(Doc, Key) : GetObject() is McEntity e ? e.ParentCore : Null;
        public McObjectId HostFeatureOrParentId => GetHostFeatureOrParentId(false);
        /// <summary>For a face, edge or vertex the feature that made it; for a history item its body.</summary>
        public McObjectId GetHostFeatureOrParentId(bool x) => Sub != 0 ? (McTopology.Find(new(Doc, Key), GsMarker)?.Creator ?? new(Doc, Key))
            : GetObject() is HistoryItem { HostSolidID.IsNull: false } h ? h.HostSolidID : GetParentId(x);
        public McObject? GetObject() => Sub == 0 ? Store?.Find(Key) : null;
        public T? GetObjectOfType<T>() where T : class => GetObject() as T;
        /// <summary>The MultiCAD class of the object; a plain Solid3d without a MultiCAD body is an alien solid.</summary>
        public Type? QueryObjectType() => GetObject()?.GetType() ?? (Sub == 0 && Store?.Entity(Key) is Solid3d ? typeof(Mc3dAlienSolid) : null);
        public static McObjectId FromHandle(long handle, McObjectId context) => McStore.Of(context.Doc)?.FromHandle(handle) ?? Null;
        public static McObjectId FromGsMarker(McObjectId parent, long marker) =>
            parent.Sub == 0 && McTopology.Find(parent, marker) is { } s ? new(parent.Doc, parent.Key, s.Kind, marker) : Null;
        public bool Equals(McObjectId o) => Doc == o.Doc && Key == o.Key && Sub == o.Sub && GsMarker == o.GsMarker;
        public override bool Equals(object? o) => o is McObjectId id && Equals(id);
        public override int GetHashCode() => HashCode.Combine(Doc, Key, Sub, GsMarker);
        public static bool operator ==(McObjectId a, McObjectId b) => a.Equals(b);
        public static bool operator !=(McObjectId a, McObjectId b) => !a.Equals(b);
        public override string ToString() => IsNull ? "0" : $"{Doc}:{(Key < 0 ? "~" + (-Key) : Key.ToString("X"))}" + (Sub == 0 ? "" : $"/{"FEV"[Sub - 1]}{GsMarker}");
    }

    /// <summary>In JSON an id is its text.</summary>
    internal sealed class McObjectIdJson : System.Text.Json.Serialization.JsonConverter<McObjectId>
    {
        public override McObjectId Read(ref System.Text.Json.Utf8JsonReader reader, Type type, System.Text.Json.JsonSerializerOptions options) => throw new NotSupportedException();
        public override void Write(System.Text.Json.Utf8JsonWriter writer, McObjectId value, System.Text.Json.JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
    }

    public abstract class McObject : IDisposable
    {
        public McObjectId ID { get; internal set; }
        public virtual void Dispose() { }
    }

    public abstract class McDbObject : McObject
    {
        [Flags] public enum ObjChangesType : uint { eChangeLocation = 1, eChangeDirection = 2 }
        internal uint PendingChanges;
        /// <summary>Announces the kinds of change about to be made; they are cleared by the next update.</summary>
        public bool TryModify(uint changes) { PendingChanges |= changes; return true; }
    }

    /// <summary>A MultiCAD object that belongs to a sheet and may stand for a database entity.</summary>
    public abstract class McEntity : McDbObject
    {
        protected McEntity() { McStore.Active?.Register(this); }
        internal McObjectId DocId;
        internal ObjectId EntityId;
        internal McObjectId ParentCore;
        internal List<McObjectId> Children = new();
        internal double DScale = 1, Scale = 1;
        public McDbEntity DbEntity => new(this);
        internal McDocument? Document => DocId.GetObject() as McDocument;
        /// <summary>The database entity added for this object by Add2Document.</summary>
        internal virtual Entity CreateHostEntity() => new ImpCurve();
        internal virtual bool EraseCore()
        {
            if (EntityId.IsNull || EntityId.IsErased) return false;
            ID.Store!.Write(tx => tx.GetObject(EntityId, OpenMode.ForWrite).Erase());
            return true;
        }
        internal virtual void UpdateCore() => PendingChanges = 0;
        internal virtual IEnumerable<Teigha.Geometry.Point3d> ExtentPoints() => [];
    }

    /// <summary>The MultiCAD objects of one drawing and the map from entity handles to their ids.</summary>
    internal sealed class McStore
    {
        static readonly List<McStore> All = new();
        static readonly ConditionalWeakTable<Database, McStore> ByDatabase = new();
        internal readonly Database Db;
        internal readonly int Serial;
        Dictionary<long, McObject> _objects = new();
        Dictionary<long, long> _byHandle = new();
        long _next = -1;
        internal McObjectId EditSketch;
        McStore(Database db, int serial) { Db = db; Serial = serial; Register(new McDocument(ObjectId.Null), 0); }
        internal static McStore For(Database db) { lock (All) return ByDatabase.GetValue(db, d => { var s = new McStore(d, All.Count + 1); All.Add(s); return s; }); }
        internal static McStore? Of(int serial) { lock (All) return serial > 0 && serial <= All.Count ? All[serial - 1] : null; }
        internal static McStore? Active => Application.DocumentManager.MdiActiveDocument is { } d ? For(d.Database) : null;
        internal McDocument Drawing => (McDocument)_objects[0];
        internal IEnumerable<McObject> Objects => _objects.Values.ToList();
        internal McObjectId Register(McObject o, long? key = null)
        {
            var k = key ?? _next--;
            _objects[k] = o; o.ID = new(Serial, k);
            return o.ID;
        }
        internal DBObject? Entity(long key) => key > 0 && Db.TryGetObjectId(new Handle(key), out var id) ? id.Read() : null;
        /// <summary>The object under a key; a layout's block record becomes its sheet on first use.</summary>
        internal McObject? Find(long key)
        {
            if (_objects.TryGetValue(key, out var o)) return o;
            return Entity(key) is BlockTableRecord { IsLayout: true } space ? _objects[key] = new McDocument(space.ObjectId) { ID = new(Serial, key) } : null;
        }
        internal McObjectId FromHandle(long handle) =>
            _byHandle.TryGetValue(handle, out var key) ? new(Serial, key) : Db.TryGetObjectId(new Handle(handle), out _) ? new(Serial, handle) : McObjectId.Null;
        internal void Bind(McEntity o, ObjectId entity) { o.EntityId = entity; if (o.ID.Key != entity.Handle.Value) _byHandle[entity.Handle.Value] = o.ID.Key; }
        internal McObjectId NewId() => new(Serial, _next--);
        /// <summary>Runs a change of database objects in its own (nested) transaction.</summary>
        internal void Write(Action<Transaction> body) { using var tx = Db.TransactionManager.StartTransaction(); body(tx); tx.Commit(); }

        internal sealed record Saved(Dictionary<long, McObject> Objects, Dictionary<long, long> ByHandle, long Next, McObjectId EditSketch, Dictionary<McObject, object?[]> Fields);
        internal Saved Save() => new(new(_objects), new(_byHandle), _next, EditSketch, _objects.Values.Distinct().ToDictionary(o => o, o => FieldsOf(o.GetType()).Select(f => Copy(f.GetValue(o))).ToArray()));
        internal void Restore(Saved s)
        {
            _objects = new(s.Objects); _byHandle = new(s.ByHandle); _next = s.Next; EditSketch = s.EditSketch;
            foreach (var (o, values) in s.Fields) { var fields = FieldsOf(o.GetType()); for (int i = 0; i < fields.Length; i++) fields[i].SetValue(o, Copy(values[i])); }
        }
        static FieldInfo[] FieldsOf(Type type)
        {
            var list = new List<FieldInfo>();
            for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsInitOnly));
            return list.ToArray();
        }
        /// <summary>Lists and dictionaries are copied deeply, cloneable values through Clone.</summary>
        internal static object? Copy(object? value)
        {
            switch (value)
            {
                case null or string: return value;
                case IDictionary d when value.GetType().IsGenericType:
                    var nd = (IDictionary)Activator.CreateInstance(value.GetType())!;
                    foreach (DictionaryEntry e in d) nd.Add(e.Key, Copy(e.Value));
                    return nd;
                case IList l when value.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(value.GetType())!;
                    foreach (var item in l) nl.Add(Copy(item));
                    return nl;
                case ICloneable c: return c.Clone();
                default: return value;
            }
        }
    }

    internal static class DbObjectExtensions
    {
        /// <summary>Reads an object, erased or not, whether or not a transaction is open.</summary>
        internal static DBObject Read(this ObjectId id)
        {
            using var tx = id.Database.TransactionManager.StartTransaction();
            return tx.GetObject(id, OpenMode.ForRead, true);
        }
    }
}

namespace Multicad.DatabaseServices
{
    /// <summary>The database side of a MultiCAD entity: its sheet, parent, children, scales and erasure.</summary>
    public sealed class McDbEntity
    {
        readonly McEntity _owner;
        internal McDbEntity(McEntity owner) { _owner = owner; }
        internal McEntity Owner => _owner;
        public McDocument? Document => _owner.Document;
        public McObjectId DocumentID => _owner.DocId;
        public McObjectId ParentId => _owner.ParentCore;
        public List<McObjectId> ChildrenIds => _owner.Children.ToList();
        /// <summary>Model scale of a view.</summary>
        public double DScale { get => _owner.DScale; set => _owner.DScale = value; }
        public double Scale { get => _owner.Scale; set => _owner.Scale = value; }
        public bool Erase() => _owner.EraseCore();
        public void Update() => _owner.UpdateCore();
    }

    public sealed class McView
    {
        public enum RenderMode { Wireframe2d, HiddenLine, Shaded }
        public RenderMode ViewRenderMode { get; set; }
    }

    /// <summary>A drawing (key 0), one of its sheets (keyed by the layout's block record), or a part's own document on a sheet.</summary>
    public class McDocument : McObject
    {
        internal McDocument(ObjectId space, bool part = false) { Space = space; IsPart = part; }
        internal readonly ObjectId Space;
        /// <summary>A body's document: its history items, work planes, origin planes and the variables made in it are its own.</summary>
        internal readonly bool IsPart;
        internal Dictionary<string, ConstraintNet> Nets = new();
        /// <summary>Variables are kept with the drawing, each marked with the document it was made in; its sheets list them all, a part its own.</summary>
        Dictionary<McObjectId, DocumentVariables.Variable> _variables = new();
        int _variableCount;
        internal Dictionary<McObjectId, DocumentVariables.Variable> Variables => Store.Drawing._variables;
        internal McObjectId[] Gcs = [];
        internal McView View = new();
        public static McDocument? ActiveDocument => McStore.Active?.Drawing;
        internal McStore Store => ID.Store!;
        public string Path => Application.DocumentManager.Cast<HostMgd.ApplicationServices.Document>().FirstOrDefault(d => d.Database == Store.Db)?.Name ?? "";
        public bool IsModel => !Space.IsNull && Space.Read() is BlockTableRecord { Name: BlockTableRecord.ModelSpace };
        public McView ActiveView => View;
        /// <summary>The ids of every MultiCAD object of the drawing this document belongs to.</summary>
        public McObjectId[] GetObjectIds() => Store.Objects.Where(o => o is not McDocument).Select(o => o.ID).ToArray();
        /// <summary>The block record objects added to this document go to: the sheet's own, or the current space for the drawing.</summary>
        internal ObjectId SpaceId => Space.IsNull ? Store.Db.CurrentSpaceId : Space;

        /// <summary>The constraint network of a sketch (scope = the sketch id) or of this document on a plane (scope = this id).</summary>
        public Constraints.Constraint2dManager? Get2dConstraintsManager(Constraints.Constraint2dNetType type, McObjectId scope, Geometry.Plane3d plane)
        {
            if (scope.GetObject() is PlanarSketch sketch) return new(this, sketch, Constraints.Constraint2dNetType.eSketch, null);
            if (scope != ID) return null;
            var (n, o) = (plane.Normal, plane.Origin);
            var key = FormattableString.Invariant($"{type}|{Math.Round(n.X, 9)},{Math.Round(n.Y, 9)},{Math.Round(n.Z, 9)}|{Math.Round(n.X * o.X + n.Y * o.Y + n.Z * o.Z, 9)}");
            if (!Nets.ContainsKey(key)) Nets[key] = new ConstraintNet(Store.NewId());
            return new(this, null, type, key);
        }
        public Constraints.Constraint2dManager? Get2dConstraintsManager(Constraints.Constraint2dNetType type, McObjectId scope, Teigha.Geometry.Plane plane) =>
            Get2dConstraintsManager(type, scope, new Geometry.Plane3d(new(plane.PointOnPlane.X, plane.PointOnPlane.Y, plane.PointOnPlane.Z), new Geometry.Vector3d(plane.Normal.X, plane.Normal.Y, plane.Normal.Z)));
        public DocumentVariables.DocumentVariablesManager GetDocumentVariablesManager(Constraints.Constraint2dNetType type) => new(this, type);
        public Mc3dHistory Get3dHistory() => new(this);

        internal McObjectId AddVariable(McObjectId host, double value, bool angular, DocumentVariables.VariableType type = DocumentVariables.VariableType.FeatureParameter)
        {
            var id = Store.NewId();
            var n = ++Store.Drawing._variableCount;
            Variables[id] = new((angular ? "a" : "d") + n, type, Num(value), value, host, angular, ID);
            return id;
        }
        internal double? Value(McObjectId variable) => Variables.GetValueOrDefault(variable)?.Value;
        internal static string Num(double value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Constraints of one network, keyed by constraint id.</summary>
    internal sealed class ConstraintNet : ICloneable
    {
        internal ConstraintNet(McObjectId scope) { Scope = scope; }
        internal readonly McObjectId Scope;
        internal Dictionary<McObjectId, Constraints.ConstraintInfo> Items = new();
        public object Clone() => new ConstraintNet(Scope) { Items = (Dictionary<McObjectId, Constraints.ConstraintInfo>)McStore.Copy(Items)! };
    }

    public static class McDocumentsManager
    {
        /// <summary>The sheet of the active drawing's current space.</summary>
        public static McDocument? GetActiveSheet() => McStore.Active is { } s ? s.Find(s.Db.CurrentSpaceId.Handle.Value) as McDocument : null;
    }

    public static class McObjectManager
    {
        /// <summary>Adds the object to the document, creating the database entity it stands for in the document's space; a body gets a part document there.</summary>
        public static bool Add2Document(McDbEntity entity, McDocument document)
        {
            var o = entity.Owner;
            if (o.ID.IsNull || o.ID.Doc != document.ID.Doc || !o.DocId.IsNull && o.DocId != document.ID || !o.EntityId.IsNull && !o.EntityId.IsErased) return false;
            var store = document.Store;
            store.Write(tx =>
            {
                var space = (BlockTableRecord)tx.GetObject(document.SpaceId, OpenMode.ForWrite);
                var host = o.CreateHostEntity();
                host.SetDatabaseDefaults(store.Db);
                // Drawing views go to the VIEWS layer when the drawing has one.
                if (o is DrawingView && ((LayerTable)tx.GetObject(store.Db.LayerTableId, OpenMode.ForRead)).Has("VIEWS")) host.Layer = "VIEWS";
                store.Bind(o, space.AppendEntity(host));
                tx.AddNewlyCreatedDBObject(host, true);
            });
            o.DocId = o is Mc3dSolid && !document.IsPart ? store.Register(new McDocument(document.Space, true)) : document.ID;
            return true;
        }
        /// <summary>Brings every object of the active drawing up to date: bodies rebuild, views regenerate.</summary>
        public static void UpdateAll()
        {
            foreach (var o in McStore.Active?.Objects ?? []) if (o is McEntity e && !e.EntityIdErased()) e.UpdateCore();
        }
        static bool EntityIdErased(this McEntity e) => !e.EntityId.IsNull && e.EntityId.IsErased;
    }

    /// <summary>
    /// Marks a point the drawing can be put back to. Start opens a Teigha transaction and snapshots the
    /// MultiCAD objects; Stop keeps the changes; Undo aborts the transaction and restores the snapshot.
    /// </summary>
    public sealed class McUndoPoint : McObject
    {
        readonly bool _track;
        McStore? _store;
        Transaction? _tx;
        McStore.Saved? _saved;
        public McUndoPoint(bool track = false) { _track = track; }
        public void Start()
        {
            if (_tx is not null) throw new InvalidOperationException("Undo point already started.");
            _store = McStore.Active ?? throw new InvalidOperationException("No active document.");
            _saved = _store.Save();
            _tx = _store.Db.TransactionManager.StartTransaction();
        }
        public void Stop() { var tx = _tx; _tx = null; _saved = null; tx?.Commit(); }
        public void Undo(bool all)
        {
            var tx = _tx ?? throw new InvalidOperationException("Undo point is not started.");
            _tx = null; tx.Abort(); _store!.Restore(_saved!); _saved = null;
        }
        public override void Dispose() => Stop();
    }
}

namespace Teigha.DatabaseServices
{
    /// <summary>The host entity that stands for a MultiCAD object (a view, a section) in a drawing.</summary>
    public class ImpCurve : Entity
    {
        protected override IEnumerable<Teigha.Geometry.Point3d> ExtentPoints() =>
            !ObjectId.IsNull && Multicad.McStore.For(Database).FromHandle(Handle.Value).GetObject() is Multicad.McEntity o ? o.ExtentPoints() : [];
    }
}
