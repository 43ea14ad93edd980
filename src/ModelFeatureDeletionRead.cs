namespace NanoCADBridge;

/// <summary>
/// Whether a history item of a body can be deleted: its kind and status, the items that would go
/// with it, the reason when it is not eligible, and a token a later deletion must echo.
/// </summary>
internal sealed record ModelFeatureDeletionRead(string feature_id, string runtime_type, string? name, string status, bool suppressed,
    string[] dependent_ids, bool eligible, string? ineligible_reason, string last_item_id, string deletion_token);
