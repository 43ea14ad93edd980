using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Drawing groups: their get_structure properties.</summary>
internal static class CadDrawingGroups431
{
    public static object Read(Group group, string name, Database db, Transaction tr, Action cancel)
    {
        cancel();
        return new { description = group.Description, selectable = group.Selectable, is_anonymous = group.IsAnonymous, members = group.GetAllEntityIds().Select(id => id.Handle.ToString()).ToArray() };
    }
}
