namespace NanoCADBridge;

/// <summary>A point or vector in a plane's local X and Y.</summary>
internal sealed record Point2(double X, double Y);
