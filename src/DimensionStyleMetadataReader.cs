/*
 * Projects a dimension style's scale, arrow, text-height, extension, gap and decimal settings into
 * an anonymous get_structure object, turning the text style into a reference through refOf.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The get_structure properties of a dimension style.</summary>
internal static class DimensionStyleMetadataReader
{
    public static object Read(DimStyleTableRecord style, Transaction tr, Database db, Func<ObjectId, EntityRef> refOf, Action cancel, Action checkpoint)
    {
        cancel();
        // A null text style id yields null rather than a reference, and is_current is fixed at
        // false here.
        return new { overall_scale = style.Dimscale, arrow_size = style.Dimasz, text_height = style.Dimtxt, extension_beyond = style.Dimexe, extension_offset = style.Dimexo, text_gap = style.Dimgap, decimals = style.Dimdec, text_style = style.Dimtxsty.IsNull ? null : refOf(style.Dimtxsty), is_current = false };
    }
}
