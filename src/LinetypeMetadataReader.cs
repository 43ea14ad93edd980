/*
 * Reads a linetype's description, pattern length, dash count, fit scaling and dependency after
 * polling cancel.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The get_structure properties of a linetype.</summary>
internal static class LinetypeMetadataReader
{
    public static object Read(LinetypeTableRecord linetype, Transaction tr, Database db, Func<ObjectId, EntityRef> refOf, Action cancel, Action checkpoint)
    {
        cancel();
        // is_current compares this record's id with the database's current linetype.
        return new { description = linetype.AsciiDescription, pattern_length = linetype.PatternLength, dash_count = linetype.NumDashes, scaled_to_fit = linetype.IsScaledToFit, is_current = linetype.ObjectId == db.Celtype, is_dependent = linetype.IsDependent };
    }
}
