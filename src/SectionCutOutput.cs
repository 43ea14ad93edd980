using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The receipt of a section cut edit: the changes, each regenerated view's state, and the section.</summary>
internal sealed record SectionCutOutput(string operation_id, string status, bool replayed, StructureChange[] changes, string undo_history,
    CadDrawingViewLifecycleState.Changed[] views, SectionCutChange[] sections);
