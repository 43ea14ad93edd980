namespace NanoCADBridge;

/// <summary>A page of query_objects or get_selection without match semantics.</summary>
internal sealed record Page(EntitySummary[] items, int total_count, int returned_count, bool complete, string? next_cursor, string? selection_revision);
