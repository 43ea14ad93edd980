// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
// A Database keeps its objects by handle and raises its object events; a Transaction that is
// disposed without Commit puts back what it opened for write and drops what it added.
using System.Collections;
using System.Reflection;
using Teigha.Runtime;

namespace Teigha.DatabaseServices;

public enum OpenMode { ForRead, ForWrite, ForNotify }

public readonly struct Handle : IEquatable<Handle>
{
    public Handle(long value) { Value = value; }
    public long Value { get; }
    public override string ToString() => Value.ToString("X");
    public bool Equals(Handle o) => Value == o.Value;
    public override bool Equals(object? o) => o is Handle h && Equals(h);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
    public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
}

public readonly struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
{
    readonly Database? _db;
    readonly long _handle;
    internal ObjectId(Database db, long handle) { _db = db; _handle = handle; }
    public static ObjectId Null => default;
    public Database Database => _db!;
    public Handle Handle => new(_handle);
    public bool IsNull => _db is null;
    internal DBObject? Target => _db?.Lookup(_handle);
    public bool IsValid => Target is not null;
    public bool IsErased => Target?.IsErased ?? false;
    /// <summary>Erased itself, or owned (at any depth) by an erased object.</summary>
    public bool IsEffectivelyErased
    {
        get { for (var o = Target; o is not null; o = o.OwnerId.Target) if (o.IsErased) return true; return false; }
    }
    public RXClass ObjectClass => RXClass.GetClass(Target?.GetType() ?? typeof(DBObject));
    public DBObject GetObject(OpenMode mode) => (Database.TransactionManager.TopTransaction ?? throw new Runtime.Exception(ErrorStatus.NotApplicable, "No top transaction.")).GetObject(this, mode);
    public bool Equals(ObjectId o) => ReferenceEquals(_db, o._db) && _handle == o._handle;
    public override bool Equals(object? o) => o is ObjectId id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(_db, _handle);
    public int CompareTo(ObjectId o) => _handle.CompareTo(o._handle);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => IsNull ? "(0)" : $"({_handle})";
}

public class ObjectIdCollection : List<ObjectId>, IDisposable
{
    public ObjectIdCollection() { }
    public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    public void Dispose() { }
}

public class DBObjectCollection : List<DBObject>, IDisposable
{
    public void Dispose() { }
}

public class ObjectEventArgs : EventArgs
{
    public ObjectEventArgs(DBObject obj) { DBObject = obj; }
    public DBObject DBObject { get; }
}

public class ObjectErasedEventArgs : ObjectEventArgs
{
    public ObjectErasedEventArgs(DBObject obj, bool erased) : base(obj) { Erased = erased; }
    public bool Erased { get; }
}

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

public enum AnnotativeStates { NotApplicable, False, True }

public class DBObject : DisposableWrapper
{
    public ObjectId ObjectId { get; internal set; }
    public ObjectId OwnerId { get; internal set; }
    public Handle Handle => ObjectId.Handle;
    public Database Database => ObjectId.IsNull ? null! : ObjectId.Database;
    public bool IsErased { get; private set; }
    public bool IsNewObject => ObjectId.IsNull;
    /// <summary>
    /// Every object here reports itself open for both read and write whatever mode GetObject used,
    /// and DowngradeOpen does nothing, so changing an object opened ForRead does not throw as in
    /// the library; such a change is not snapshotted, and Abort does not undo it.
    /// </summary>
    public bool IsWriteEnabled => true;
    public bool IsReadEnabled => true;
    public AnnotativeStates Annotative { get; set; } = AnnotativeStates.NotApplicable;
    public bool HasFields { get; set; }
    public ObjectId ExtensionDictionary { get; private set; }
    public ResultBuffer? XData { get; set; }
    List<ObjectId> _reactors = new();

    public void Erase() => Erase(true);
    public virtual void Erase(bool erasing)
    {
        if (IsErased == erasing) return;
        UpgradeOpen();
        IsErased = erasing;
        if (!ObjectId.IsNull) Database.RaiseErased(this, erasing);
    }
    /// <summary>Marks the object as opened for write in the database's top transaction.</summary>
    public void UpgradeOpen() { if (!ObjectId.IsNull) Database.TransactionManager.TopTransaction?.Track(this); }
    public void DowngradeOpen() { }
    public ObjectIdCollection GetPersistentReactorIds() => new(_reactors.ToArray());
    public void AddPersistentReactor(ObjectId id) { if (!_reactors.Contains(id)) _reactors.Add(id); }
    public void RemovePersistentReactor(ObjectId id) => _reactors.Remove(id);
    public void CreateExtensionDictionary()
    {
        if (!ExtensionDictionary.IsNull) return;
        var dictionary = new DBDictionary();
        ExtensionDictionary = Database.Add(dictionary, ObjectId);
    }

    /// <summary>A copy that is in no database: same values, no identity.</summary>
    public virtual object Clone()
    {
        var copy = (DBObject)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(GetType());
        CopyFields(this, copy);
        copy.ObjectId = ObjectId.Null; copy.OwnerId = ObjectId.Null; copy.IsErased = false; copy.ExtensionDictionary = ObjectId.Null;
        copy.NewPointer();
        return copy;
    }
    internal DBObject Snapshot()
    {
        var copy = (DBObject)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(GetType());
        CopyFields(this, copy);
        return copy;
    }
    internal void Restore(DBObject snapshot) => CopyFields(snapshot, this);

    static void CopyFields(object from, object to)
    {
        for (var type = from.GetType(); type is not null && type != typeof(object); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                field.SetValue(to, CopyValue(field.GetValue(from)));
    }
    /// <summary>Collections are copied one level deep, so a snapshot does not share them.</summary>
    static object? CopyValue(object? value)
    {
        switch (value)
        {
            case Array array: return array.Clone();
            case IDictionary dictionary when value.GetType().IsGenericType:
                var d = (IDictionary)Activator.CreateInstance(value.GetType())!;
                foreach (DictionaryEntry e in dictionary) d.Add(e.Key, CopyValue(e.Value));
                return d;
            case IList list when value.GetType().GetConstructor(Type.EmptyTypes) is not null:
                var l = (IList)Activator.CreateInstance(value.GetType())!;
                foreach (var item in list) l.Add(item is ICopyable c ? c.Copy() : item);
                return l;
            case ICopyable copyable: return copyable.Copy();
            default: return value;
        }
    }

    internal static string DxfNameOf(Type type) => type.Name switch
    {
        "Solid3d" => "3DSOLID", "DBText" => "TEXT", "MText" => "MTEXT", "Polyline" => "LWPOLYLINE", "Polyline3d" => "POLYLINE",
        "BlockReference" => "INSERT", "AttributeDefinition" => "ATTDEF", "AttributeReference" => "ATTRIB", "DBPoint" => "POINT",
        "BlockTableRecord" => "BLOCK_RECORD", "LayerTableRecord" => "LAYER", "DBDictionary" => "DICTIONARY", "MLeader" => "MULTILEADER",
        "RotatedDimension" or "AlignedDimension" or "RadialDimension" or "DiametricDimension" => "DIMENSION",
        var name => name.ToUpperInvariant()
    };
}

/// <summary>Marks a value that a snapshot copies through Copy instead of sharing.</summary>
public interface ICopyable { object Copy(); }

public sealed class TransactionManager
{
    readonly Database _db;
    readonly List<Transaction> _stack = new();
    internal TransactionManager(Database db) { _db = db; }
    public Transaction StartTransaction() { var t = new Transaction(_db, this, _stack.LastOrDefault()); _stack.Add(t); return t; }
    /// <summary>
    /// An open-close transaction here is an ordinary nested transaction that becomes
    /// TopTransaction, whereas in the library it stays off the transaction manager's stack and
    /// TopTransaction does not return it.
    /// </summary>
    public Transaction StartOpenCloseTransaction() => StartTransaction();
    public Transaction? TopTransaction => _stack.LastOrDefault();
    public int NumberOfActiveTransactions => _stack.Count;
    internal void End(Transaction t) => _stack.Remove(t);
    public DBObject GetObject(ObjectId id, OpenMode mode) => (TopTransaction ?? throw new Runtime.Exception(ErrorStatus.NotApplicable)).GetObject(id, mode);
}

public class Transaction : DisposableWrapper
{
    readonly Database _db;
    readonly TransactionManager _manager;
    readonly Transaction? _parent;
    readonly Dictionary<DBObject, DBObject> _before = new(ReferenceEqualityComparer.Instance);
    readonly List<DBObject> _added = new();
    bool _done;
    internal Transaction(Database db, TransactionManager manager, Transaction? parent) { _db = db; _manager = manager; _parent = parent; }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        if (_done) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Transaction ended.");
        if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
        var obj = id.Target ?? throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
        if (mode == OpenMode.ForWrite)
        {
            if (!forceOpenOnLockedLayer && obj is Entity entity && entity.LayerId.Target is LayerTableRecord { IsLocked: true })
                throw new Runtime.Exception(ErrorStatus.OnLockedLayer);
            Track(obj);
        }
        return obj;
    }
    internal void Track(DBObject obj) { if (!_added.Contains(obj) && !_before.ContainsKey(obj)) _before[obj] = obj.Snapshot(); }
    internal void Added(DBObject obj) { if (!_added.Contains(obj)) _added.Add(obj); }
    /// <summary>
    /// Passing false is ignored here; in the library it tells the transaction to stop managing the
    /// object.
    /// </summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) Added(obj); }

    public void Commit()
    {
        if (_done) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Transaction ended.");
        _done = true; _manager.End(this);
        if (_parent is not null)
        {
            foreach (var (obj, before) in _before) if (!_parent._added.Contains(obj)) _parent._before.TryAdd(obj, before);
            foreach (var obj in _added) _parent.Added(obj);
            return;
        }
        foreach (var obj in _before.Keys) if (obj.ObjectId.IsValid) _db.RaiseModified(obj);
    }
    public void Abort()
    {
        if (_done) return;
        _done = true; _manager.End(this);
        foreach (var (obj, before) in _before) obj.Restore(before);
        for (int i = _added.Count - 1; i >= 0; i--) _db.Unappend(_added[i]);
    }
    public override void Dispose() { Abort(); base.Dispose(); }
}
