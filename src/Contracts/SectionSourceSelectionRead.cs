namespace NanoCAD.Contracts;

/// <summary>
/// Which bodies a section processes: its configured selection (null when it processes every body)
/// and the bodies that selection yields now, with their handles (null where a body has none).
/// </summary>
public sealed record SectionSourceSelectionRead(string section_id, string mode, string[]? selected_source_ids,
    string[] processed_source_ids, string?[] processed_source_handles);
