using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A drawing circle an edit created or changed.</summary>
internal sealed record DrawingCircleChange(int index, EntityRef target, string change);
