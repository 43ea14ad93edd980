/*
 * Turns a table style into the property object that get_structure reports, or gives a reason
 * string instead when its text height or either cell margin is not finite; text_style is null when
 * the style names none.
 */
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Table styles: their get_structure properties, or why they cannot be read.</summary>
internal static class CadTableStyleWriter
{
    public static (object? properties, string? unsupported_reason) TryReadProperties(TableStyle style, Database db, Transaction tr, Action cancel)
    {
        cancel();
        if (!double.IsFinite(style.TextHeight) || !double.IsFinite(style.HorizontalCellMargin) || !double.IsFinite(style.VerticalCellMargin))
            return (null, "non_finite_style_values");
        return (new { description = style.Description, text_height = style.TextHeight, horizontal_margin = style.HorizontalCellMargin, vertical_margin = style.VerticalCellMargin, text_style = style.TextStyle.IsNull ? null : style.TextStyle.Handle.ToString() }, null);
    }
}
