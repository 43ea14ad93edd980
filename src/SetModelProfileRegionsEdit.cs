using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>set_model_profile_regions: profile ProfileId takes the regions at these indexes of its profile_regions read (RegionsToken its regions_token).</summary>
internal sealed class SetModelProfileRegionsEdit : EditSpec
{
    public string ProfileId { get; init; } = "";
    public string RegionsToken { get; init; } = "";
    public int[] Regions { get; init; } = [];
}
