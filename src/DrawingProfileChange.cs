using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A drawing profile an edit created or changed.</summary>
internal sealed record DrawingProfileChange(int index, EntityRef target, string change);
