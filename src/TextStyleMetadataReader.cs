/*
 * Reads a text style's font files, fixed height, width factor, oblique angle and flags into the
 * anonymous object that get_structure reports, after calling cancel.
 */
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The get_structure properties of a text style.</summary>
internal static class TextStyleMetadataReader
{
    public static object Read(TextStyleTableRecord style, Action cancel)
    {
        cancel();
        return new { font_file = style.FileName, big_font_file = style.BigFontFileName, fixed_height = style.TextSize, width_factor = style.XScale, oblique = style.ObliquingAngle, is_vertical = style.IsVertical, is_shape_file = style.IsShapeFile, is_current = false };
    }
}
