using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One native sketch input in WCS: a line (start, end), an arc (start, a point on it, end) or a circle (center and Radius).</summary>
internal sealed record NativeSketchPrimitive(string Key, string Kind, Point3[] Points, double Radius = 0);
