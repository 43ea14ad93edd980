namespace NanoCADBridge;

/// <summary>
/// A sketch profile of a model body: its sketch, host, status, the sketch elements it is made of and
/// whether it can be reused for a new feature (with the features that already consume it).
/// </summary>
internal sealed record ModelProfileRead(string kind, string profile_id, string? sketch_id, string? host_solid_id, string? body_handle,
    string status, bool suppressed, string[] element_ids, ModelProfileRead.Editing profile_editing)
{
    internal sealed record Editing(bool reusable, string? reason, string[] consumer_ids);
}
