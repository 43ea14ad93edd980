/*
 * Builds multiline text from plain paragraphs and checks it afterwards. Create escapes and joins
 * the paragraphs, and Verify compares the plain text read back, the style, the height and the
 * attachment with the spec.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Multiline text from plain paragraphs: format characters are escaped, so the text reads back as written.</summary>
internal static class CadMTextCreator
{
    /// <summary>
    /// Backslashes are doubled first so the escapes added for braces are not doubled again: "a{b"
    /// becomes "a\{b".
    /// </summary>
    static string Escape(string paragraph) => paragraph.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");

    /// <summary>
    /// Underscores are dropped and case is ignored, so "top_left" parses as TopLeft. IsDefined
    /// refuses numeric strings outside the enum, such as "99".
    /// </summary>
    static AttachmentPoint Attachment(string name) => Enum.TryParse<AttachmentPoint>(name.Replace("_", ""), true, out var point) && Enum.IsDefined(point)
        ? point : throw new DomainException("INVALID_ARGUMENT", "attachment is top_left, top_center, ..., bottom_right.");

    public static MText Create(MTextSpec spec, ObjectId style)
    {
        // Paragraphs are joined with \P breaks, so line breaks inside a paragraph are refused.
        // Width 0 is allowed.
        if (spec.Paragraphs.Length == 0 || spec.Paragraphs.Any(p => p.Contains('\n') || p.Contains('\r')) || spec.Height <= 0 || spec.Width < 0)
            throw new DomainException("INVALID_ARGUMENT", "Multiline text needs at least one paragraph without line breaks, a positive height and a width of zero or more.");
        return new MText
        {
            Contents = string.Join("\\P", spec.Paragraphs.Select(Escape)), Location = new Point3d(spec.Location.X, spec.Location.Y, 0),
            TextHeight = spec.Height, Width = spec.Width, Rotation = spec.Rotation, Attachment = Attachment(spec.Attachment), TextStyleId = style,
        };
    }

    /// <summary>The stored text, style, height and attachment must be the requested ones.</summary>
    public static void Verify(MText text, MTextSpec spec, ObjectId style)
    {
        // Text reads the paragraphs back joined by "\n" without the escapes. Height must match
        // within 1e-9.
        if (text.Text != string.Join("\n", spec.Paragraphs) || text.TextStyleId != style || Math.Abs(text.TextHeight - spec.Height) > 1e-9 || text.Attachment != Attachment(spec.Attachment))
            throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created multiline text does not hold the requested text, style, height or attachment.");
    }
}
