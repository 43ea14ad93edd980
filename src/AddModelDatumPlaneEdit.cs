namespace NanoCADBridge;

/// <summary>add_model_datum_plane: a work plane of the body Offset along the normal of datum BaseId (DatumToken its datum_token).</summary>
internal sealed class AddModelDatumPlaneEdit : EditSpec
{
    public string BaseId { get; init; } = "";
    public string DatumToken { get; init; } = "";
    public double Offset { get; init; }
}
