/*
 * Builds the get_structure property object of a multileader style: fixed local flags, whether it
 * is the current style, its sizes and gap, and its text style and block handles.
 */
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Multileader styles: their get_structure properties.</summary>
internal static class CadMLeaderStyleWriter
{
    /// <summary>
    /// is_current compares with db.MLeaderstyle. A null text style or block gives null, and other
    /// handles are written as ToString gives them.
    /// </summary>
    public static object ReadProperties(MLeaderStyle style, string name, Database db, Transaction tr, Action cancel)
    {
        cancel();
        return new
        {
            native_type = style.GetType().Name, is_local = true, can_reference = true, is_current = style.ObjectId == db.MLeaderstyle,
            description = style.Description, arrow_size = style.ArrowSize, text_height = style.TextHeight, landing_gap = style.LandingGap,
            text_style = style.TextStyleId.IsNull ? null : style.TextStyleId.Handle.ToString(), block = style.BlockId.IsNull ? null : style.BlockId.Handle.ToString(),
        };
    }
}
