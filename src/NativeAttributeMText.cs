/*
 * Turns the multiline text of an attribute reference or definition into a wire object of contents,
 * text, width, height and attachment; a single-line attribute gives null.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The multiline text of an attribute that carries one; null for single-line attributes.</summary>
internal static class NativeAttributeMText
{
    public static object? Read(DBText attribute, Func<ObjectId, EntityRef> refOf, Action cancel)
    {
        cancel();
        // Any other DBText, or an attribute without multiline text, falls through to null.
        var mtext = attribute switch
        {
            AttributeReference { IsMTextAttribute: true } reference => reference.MTextAttribute,
            AttributeDefinition { IsMTextAttributeDefinition: true } definition => definition.MTextAttributeDefinition,
            _ => null,
        };
        return mtext is null ? null : new { contents = mtext.Contents, text = mtext.Text, width = mtext.Width, text_height = mtext.TextHeight, attachment = mtext.Attachment.ToString() };
    }
}
