using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A solid sliced by a plane and what became of its sides.</summary>
internal sealed record SolidSliceMapping(int index, EntityRef source, EntityRef? kept, EntityRef? other);
