using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A sketch an edit showed or hid.</summary>
internal sealed record ModelSketchVisibilityChange(int index, EntityRef body, string sketch_id, bool visible);
