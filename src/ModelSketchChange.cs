using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A sketch an edit created or changed.</summary>
internal sealed record ModelSketchChange(int index, EntityRef body, string sketch_id, string change);
