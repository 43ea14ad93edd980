using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Validated input of a new native sketch: its plane and its primitives in WCS, in order.</summary>
internal sealed record NativeSketchInitialization(SketchPlaneSpec Plane, NativeSketchPrimitive[] Geometry);
