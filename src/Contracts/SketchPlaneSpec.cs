namespace NanoCAD.Contracts;

/// <summary>A plane given by its origin and two orthonormal in-plane axes, in WCS.</summary>
public sealed record SketchPlaneSpec(Point3 Origin, Point3 XAxis, Point3 YAxis);
