using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A closed contour an edit built from source curves.</summary>
internal sealed record ContourMapping(int index, EntityRef source, EntityRef contour);
