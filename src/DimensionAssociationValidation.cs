/*
 * Checks a batch of dimension association edits before any dimension is opened, so a bad edit
 * fails the whole batch without touching anything.
 */
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Checks a dimension association batch before any dimension is opened.</summary>
internal static class DimensionAssociationValidation
{
    internal static void Batch(EditSpec[] operations)
    {
        var edits = CadEdits.Edits<DimensionAssociationEdit>(operations);
        foreach (var edit in edits)
        {
            CadEdits.Need(edit.Handles.Length == 1, "Each association edit names exactly one dimension.");
            CadEdits.Need(!string.IsNullOrEmpty(edit.AssociationToken), "association_token is required: read it from the dimension first.");
            // associate_dimension needs exactly two bindings, one per point; update and detach
            // must leave bindings out entirely.
            CadEdits.Need(edit.Action == "associate_dimension" ? edit.Bindings is { Length: 2 } : edit.Bindings is null, "associate_dimension binds both points; update and detach take no bindings.");
        }
        // Handles are normalized before comparison, so "1a" and "01A" count as the same dimension
        // and fail with INVALID_OPERATION_ORDER.
        CadEdits.Need(edits.Select(edit => Validation.NormalizeHandle(edit.Handles[0])).Distinct().Count() == edits.Length, "A batch edits each dimension once.", "INVALID_OPERATION_ORDER");
    }
}
