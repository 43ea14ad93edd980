using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A curve imprinted on a solid.</summary>
internal sealed record SolidImprintChange(int index, EntityRef target, EntityRef source);
