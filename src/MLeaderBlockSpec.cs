using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A multileader whose content is a block: the block definition, placed at BlockPosition.</summary>
[WireType("block_mleader")]
internal sealed class MLeaderBlockSpec : MLeaderSpec
{
    public required string BlockName { get; init; }
    public required Point2 BlockPosition { get; init; }
    public double BlockScale { get; init; } = 1;
    public double BlockRotation { get; init; }
}
