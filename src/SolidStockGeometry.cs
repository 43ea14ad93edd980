namespace NanoCADBridge;

/// <summary>A body's measured volume and bounds, and whether the B-rep check passed (null when the modeler cannot run it).</summary>
internal sealed record SolidStockGeometry(double volume, SolidStockBounds bounds, bool? brep_valid, string? validation_note);
