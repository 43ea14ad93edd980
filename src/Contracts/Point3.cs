namespace NanoCAD.Contracts;

/// <summary>A point or vector on the wire.</summary>
public sealed record Point3(double X, double Y, double Z);
