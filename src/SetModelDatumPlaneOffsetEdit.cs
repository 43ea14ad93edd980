namespace NanoCADBridge;

/// <summary>set_model_datum_plane_offset: work plane DatumId of the body moves to Offset from its base (RevisionToken its revision_token).</summary>
internal sealed class SetModelDatumPlaneOffsetEdit : EditSpec
{
    public string DatumId { get; init; } = "";
    public string RevisionToken { get; init; } = "";
    public double Offset { get; init; }
}
