/*
 * Reports an external reference definition's stored path, whether it is attached or overlaid,
 * whether it is resolved, and whether that path names an existing file.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Reads what a drawing knows of an external reference's definition.</summary>
internal static class CadExternalReferences
{
    public static object ReadDefinition(BlockTableRecord block, string kind, EntityRef blockRef, Database db, Transaction tr, Action cancel)
    {
        cancel();
        var path = block.PathName;
        // A relative path is looked up beside the drawing's file; when the drawing has no file
        // name, the path is checked as given.
        return new
        {
            kind, definition = blockRef, path, attachment = block.IsFromOverlayReference ? "overlay" : "attach",
            file_found = !string.IsNullOrEmpty(path) && File.Exists(Path.IsPathRooted(path) || string.IsNullOrEmpty(db.Filename) ? path : Path.Combine(Path.GetDirectoryName(db.Filename)!, path)),
            resolved = block.IsResolved,
        };
    }
}
