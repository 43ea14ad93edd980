using System.Text.Json;

namespace NanoCADBridge;

/// <summary>
/// The closed regions a profile's sketch elements bound: each loop's element ids in order and its
/// area in the sketch plane; open chains are listed apart, with the sketch's constraint observation
/// and a token over the regions, and the indexes of the regions the profile takes (none listed: all).
/// </summary>
internal sealed record ModelProfileRegionsRead(string profile_id, string sketch_id, ModelProfileRegionsRead.Region[] regions,
    string[][] open_chains, bool regions_complete, JsonElement constraint_observation, string regions_token, int[] selected_regions)
{
    internal sealed record Region(string[] element_ids, double area);
}
