using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Whether a text style's font can draw a text. Shape fonts (.shx) draw printable ASCII,
/// Latin-1, Cyrillic and the degree, plus-minus and diameter signs; other fonts draw every
/// character but control characters.
/// </summary>
internal static class FontCoverage
{
    static bool Covers(string font, char c) => c >= ' ' && (!font.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)
        || c <= '~' || c is >= '\u00A0' and <= '\u00FF' || c is >= '\u0400' and <= '\u045F' || c is '\u2205' or '\u2300');

    static string Font(Transaction tr, ObjectId style) => style.IsNull ? "txt.shx" : ((TextStyleTableRecord)tr.GetObject(style, OpenMode.ForRead)).FileName;

    static char? FirstMissing(Transaction tr, ObjectId style, string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var font = Font(tr, style);
        foreach (var c in text) if (!Covers(font, c)) return c;
        return null;
    }

    public static void Require(Transaction tr, ObjectId style, string? text)
    {
        if (FirstMissing(tr, style, text) is { } missing)
            throw new DomainException("TEXT_STYLE_UNAVAILABLE", "The text style's font has no glyph for a character of the text.", false,
                new { character = $"U+{(int)missing:X4}", font = Font(tr, style) });
    }

    /// <summary>Checks the text a built entity will draw; each character its font lacks becomes a warning.</summary>
    public static void RequireEntity(Transaction tr, Entity entity, Action<string> warn, Action cancel)
    {
        cancel();
        var (style, text) = entity switch
        {
            DBText t => (t.TextStyleId, t.TextString),
            MText m => (m.TextStyleId, m.Text.Replace("\n", "")),
            _ => (ObjectId.Null, null),
        };
        if (FirstMissing(tr, style, text) is { } missing)
            warn($"FONT_GLYPH_MISSING: The font of the text style has no glyph for U+{(int)missing:X4}; it will draw as a placeholder.");
    }
}
