namespace NanoCADBridge;

/// <summary>
/// A new solid pulled from a planar face of an existing solid by Distance along the face's outward
/// normal; the face is named by the topology snapshot the client read, and the source stays.
/// </summary>
internal sealed class FaceProfileSolidSpec : EntitySpec
{
    internal sealed record Face(string Handle, string TopologyToken, string FaceId);
    public required Face ProfileFace { get; init; }
    public double Distance { get; init; }
}
