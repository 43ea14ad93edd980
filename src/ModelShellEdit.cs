using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>add_model_shell: hollows one body to a wall of Thickness (inside, or outside when Outside), opening the planar faces OpenFaceIds of the face read FaceToken.</summary>
[WireType("add_model_shell")]
internal sealed class ModelShellEdit : EditSpec
{
    public string ExpectedLastItemId { get; init; } = "";
    public string FaceToken { get; init; } = "";
    public string[] OpenFaceIds { get; init; } = [];
    public double Thickness { get; init; }
    public bool Outside { get; init; }
}
