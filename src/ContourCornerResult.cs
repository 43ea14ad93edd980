using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The corners an edit rounded or chamfered on a contour.</summary>
internal sealed record ContourCornerResult(int index, EntityRef target, int corners);
