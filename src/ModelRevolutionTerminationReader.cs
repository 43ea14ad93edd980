using Multicad.Mc3D;

namespace NanoCADBridge;

/// <summary>How a revolution ends.</summary>
internal static class ModelRevolutionTerminationReader
{
    /// <summary>
    /// The end of each side (full_turn for a full revolution, else the extent names), and for a
    /// to_face end its face and whether that face still resolves; complete is false when it does not.
    /// </summary>
    internal static object Read(RevolveFeature revolution)
    {
        var face = revolution.TerminalFaceId;
        var toFace = !revolution.IsFull && (revolution.Extent == ExtrudeParamExtType.ToFace || revolution.Extent2 == ExtrudeParamExtType.ToFace);
        var current = !face.IsNull && face.IsFace && Service.GetFEVGeometry(face) is not null;
        return new
        {
            mode = revolution.IsFull ? "full_turn" : ModelExtrusionExtentEditor.Name(revolution.Extent),
            mode2 = revolution.IsFull ? null : ModelExtrusionExtentEditor.Name(revolution.Extent2),
            terminal_face_id = toFace ? ModelProfileDiscovery.Id(face) : null, terminal_face_current = toFace ? current : (bool?)null,
            complete = !toFace || current
        };
    }
}
