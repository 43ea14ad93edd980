namespace NanoCADBridge;

/// <summary>solid_imprint: imprints the Source curve on the faces of the solids Handles names.</summary>
internal sealed class SolidImprintSpec393 : EditSpec
{
    public string Source { get; init; } = "";
}
