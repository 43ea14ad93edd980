/*
 * text_format: sets width factor, oblique angle, rotation and justification of single-line texts,
 * and applies the same values to a text that create_entities builds. Values left out stay as they
 * are. A justification other than left anchors the text at its alignment point, which starts at
 * the text's current position so the text does not jump.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Changes the format of single-line texts and also formats texts built for create_entities.
/// Resolve finds every target text and checks the values with Apply in check-only mode. Preflight
/// runs only that pass. Execute runs it first, then opens each text for write and calls Apply again
/// to set the values. Mode turns a justify word into a pair of alignment modes. Apply reads the
/// values back and reports the names of those it set.
/// </summary>
internal static class CadTextFormat
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is TextFormatEdit);

    /// <summary>
    /// Mode casts a word's index in these arrays straight to the alignment enum, so each array's
    /// order must match that enum's numeric values; top_right gives (TextHorizontalMode)2 and
    /// (TextVerticalMode)3.
    /// </summary>
    static readonly string[] Vertical = ["baseline", "bottom", "middle", "top"];
    static readonly string[] Horizontal = ["left", "center", "right"];

    /// <summary>left, center, right, middle, or vertical_horizontal such as top_right or baseline_center.</summary>
    static (TextHorizontalMode, TextVerticalMode)? Mode(string? justify) => justify switch
    {
        null => null,
        "middle" => (TextHorizontalMode.TextMid, TextVerticalMode.TextBase),
        _ when Array.IndexOf(Horizontal, justify) is var h and >= 0 => ((TextHorizontalMode)h, TextVerticalMode.TextBase),
        _ when justify.Split('_') is [var v, var h] && Array.IndexOf(Vertical, v) >= 0 && Array.IndexOf(Horizontal, h) >= 0
            => ((TextHorizontalMode)Array.IndexOf(Horizontal, h), (TextVerticalMode)Array.IndexOf(Vertical, v)),
        _ => throw new DomainException("INVALID_ARGUMENT", "justify must be left, center, right, middle or vertical_horizontal such as top_right.", false, new { justify }),
    };

    /// <summary>Checks the values, then sets them; returns the names of those set.</summary>
    static string[] Apply(DBText text, double? width, double? oblique, double? rotation, string? justify, Database db, bool write)
    {
        // The width factor must be above 0.01 and at most 100; the oblique limit of 85 degrees is
        // about 1.4835 radians.
        CadEdits.Need(width is null || double.IsFinite(width.Value) && width > 0.01 && width <= 100, "width_factor must be between 0.01 and 100.");
        CadEdits.Need(oblique is null || double.IsFinite(oblique.Value) && Math.Abs(oblique.Value) <= 85 * Math.PI / 180, "oblique must be within ±85 degrees (in radians).");
        CadEdits.Need(rotation is null || double.IsFinite(rotation.Value), "rotation must be finite.");
        var mode = Mode(justify);
        // Justify is parsed and all checks run before this return, so a check-only call still
        // rejects bad input.
        if (!write) return [];
        if (width is { } w) text.WidthFactor = w;
        if (oblique is { } o) text.Oblique = o;
        if (rotation is { } r) text.Rotation = r;
        if (mode is var (h, v))
        {
            // The anchor is read before the modes change, because that change can flip
            // IsDefaultAlignment; a left text at (5,0) set to top_right keeps (5,0) as its new
            // alignment point.
            var anchor = text.IsDefaultAlignment ? text.Position : text.AlignmentPoint;
            text.HorizontalMode = h; text.VerticalMode = v;
            // IsDefaultAlignment is read again here, so the anchor goes to whichever point the new
            // modes use.
            if (!text.IsDefaultAlignment) text.AlignmentPoint = anchor; else text.Position = anchor;
            text.AdjustAlignment(db);
        }
        // The values are read back and compared exactly, so a value the text does not keep fails
        // as NATIVE_GEOMETRY_MISMATCH.
        CadEdits.Need((width is null || text.WidthFactor == width) && (oblique is null || text.Oblique == oblique) && (rotation is null || text.Rotation == rotation)
            && (mode is null || (text.HorizontalMode, text.VerticalMode) == mode), "The text did not keep the requested format.", "NATIVE_GEOMETRY_MISMATCH");
        // Names come in a fixed order and only for values given; width and justify give
        // width_factor, justify.
        return new[] { ("width_factor", width is not null), ("oblique", oblique is not null), ("rotation", rotation is not null), ("justify", mode is not null) }.Where(p => p.Item2).Select(p => p.Item1).ToArray();
    }

    /// <summary>Applies a create spec's format to the text CadWriter builds, in the database of its style.</summary>
    internal static void Create(DBText text, TextSpec spec, Database db) => Apply(text, spec.WidthFactor, spec.Oblique, spec.Rotation, spec.Justify, db, true);

    /// <summary>
    /// Index is each edit's position among the text_format edits, shared by all of that edit's
    /// handles.
    /// </summary>
    static (int Index, TextFormatEdit Edit, DBText Text)[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var space = CadEdits.Space(args, db, tr);
        return CadEdits.Edits<TextFormatEdit>(args.Operations).SelectMany((edit, index) =>
        {
            // An edit with no format value fails before any of its handles is looked up.
            CadEdits.Need(edit.WidthFactor is not null || edit.Oblique is not null || edit.Rotation is not null || edit.Justify is not null, "text_format needs at least one format value.");
            return edit.Handles.Select(handle =>
            {
                var text = CadEdits.Entity<DBText>(db, tr, space, handle, cancel);
                // Attributes and their definitions belong to block edits.
                CadEdits.Need(text.GetType() == typeof(DBText), "text_format edits plain single-line texts.", "UNSUPPORTED_ENTITY_TYPE", new { handle });
                // The check-only Apply validates values per handle without changing the text.
                Apply(text, edit.WidthFactor, edit.Oblique, edit.Rotation, edit.Justify, db, false);
                return (index, edit, text);
            });
        }).ToArray();
    }

    /// <summary>
    /// With no cancel callback, a no-op is used.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action? cancel = null)
        => Resolve(args, state.Document.Database, tr, cancel ?? (() => { }));

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context)
        => CadEdits.Run(state, job, context, null, "text_format", (db, tr, started) =>
        {
            // All handles and values are checked before started runs, so a bad handle or value
            // fails before any text is opened for write.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            var changes = plans.Select(plan =>
            {
                job.CheckCancellation();
                var text = (DBText)tr.GetObject(plan.Text.ObjectId, OpenMode.ForWrite);
                var set = Apply(text, plan.Edit.WidthFactor, plan.Edit.Oblique, plan.Edit.Rotation, plan.Edit.Justify, db, true);
                return new TextFormatChange(plan.Index, CadEdits.Ref(args, text.ObjectId), string.Join(",", set));
            }).ToArray();
            // Each change's target feeds the modified list, and the result adds the per-text
            // changes.
            return CadEdits.Modified(args, changes.Select(change => change.target)) with { text_format_changes = changes };
        });
}
