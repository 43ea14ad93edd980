// Stands in for nanoCAD's managed API (Teigha.DatabaseServices): nanoCAD is not on these machines.
namespace Teigha.DatabaseServices;

public static class HostApplicationServices
{
    /// <summary>The database that new entities take their defaults from: the active drawing's.</summary>
    public static Database? WorkingDatabase { get; set; }
}

/// <summary>Switches the working database's current layout, and with it the current space; CTAB's change is raised.</summary>
public sealed class LayoutManager
{
    public static LayoutManager Current { get; } = new();
    static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "No working database.");
    static DBDictionary Layouts => (DBDictionary)Db.LayoutDictionaryId.Target!;
    public string CurrentLayout
    {
        get => Layouts.NameAt(((BlockTableRecord)Db.CurrentSpaceId.Target!).LayoutId);
        set { var before = CurrentLayout; Db.CurrentSpaceId = ((Layout)Layouts.GetAt(value).Target!).BlockTableRecordId; HostMgd.ApplicationServices.Application.RaiseSystemVariableChanged("CTAB", before != CurrentLayout); }
    }
    public ObjectId GetLayoutId(string name) => Layouts.Contains(name) ? Layouts.GetAt(name) : ObjectId.Null;
    public bool LayoutExists(string name) => Layouts.Contains(name);
    public int LayoutCount => Layouts.Count;
}

