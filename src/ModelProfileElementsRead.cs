using System.Text.Json;

namespace NanoCADBridge;

/// <summary>
/// The elements of a profile's sketch with their WCS geometry, the features that consume the
/// profile, the sketch's constraint observation, and a token over the elements.
/// </summary>
internal sealed record ModelProfileElementsRead(string profile_id, string sketch_id, string[] consumer_ids, JsonElement sketch,
    JsonElement constraint_observation, string elements_token);
