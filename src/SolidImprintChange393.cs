using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A curve imprinted on a solid.</summary>
internal sealed record SolidImprintChange393(int index, EntityRef target, EntityRef source);
