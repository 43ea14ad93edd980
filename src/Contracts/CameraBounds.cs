namespace NanoCAD.Contracts;

/// <summary>An axis-aligned box in WCS.</summary>
public sealed record CameraBounds(Point3 Min, Point3 Max);
