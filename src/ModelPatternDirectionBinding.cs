namespace NanoCADBridge;

/// <summary>
/// One direction of a pattern as read from the object it is bound to: the object, what kind of
/// reference it is, a point on it and the unit direction (WCS).
/// </summary>
internal sealed record ModelPatternDirectionBinding(int index, string object_id, string reference_kind, double[] origin, double[] direction);
