namespace NanoCADBridge;

/// <summary>set_model_datum_plane_face: work plane DatumId of the body keeps its offset from face FaceId instead of its base (RevisionToken its revision_token, FaceToken the face_token).</summary>
internal sealed class SetModelDatumPlaneFaceEdit : EditSpec
{
    public string DatumId { get; init; } = "";
    public string RevisionToken { get; init; } = "";
    public string FaceId { get; init; } = "";
    public string FaceToken { get; init; } = "";
}
