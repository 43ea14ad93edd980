namespace NanoCADBridge;

/// <summary>
/// A work plane of a body read for revision: the plane, its parameter variable's expression and
/// value, the items that depend on it, and a token a later revision must echo.
/// </summary>
internal sealed record ModelDatumPlaneRevisionRead(ModelDatumPlaneRead datum, string? parameter_expression, double? parameter_value,
    string[] dependent_ids, string last_item_id, string revision_token);
