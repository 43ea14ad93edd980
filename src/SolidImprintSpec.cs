namespace NanoCADBridge;

/// <summary>solid_imprint: imprints the Source curve on the faces of the solids Handles names.</summary>
internal sealed class SolidImprintSpec : EditSpec
{
    public string Source { get; init; } = "";
}
