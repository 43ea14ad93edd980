using System.Text.Json;

namespace NanoCADBridge;

/// <summary>
/// An extrusion's extent for editing: the extent itself, its profile, the constraint observations of
/// the sketch the profile comes from, the observations of the variables the extrusion owns, and a
/// token over the extent and variables.
/// </summary>
internal sealed record ModelExtrusionExtentsRead(string feature_id, string? profile_id, JsonElement extent, JsonElement[] constraint_observations,
    JsonElement[] owned_metadata_observations, string last_item_id, string extent_token);
