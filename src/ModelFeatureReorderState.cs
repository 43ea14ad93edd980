using System.Text.Json;

namespace NanoCADBridge;

/// <summary>Compares observed model states.</summary>
internal static class ModelFeatureReorderState
{
    /// <summary>Two observations are the same state: structurally equal with numbers Near.</summary>
    internal static bool Equivalent(JsonElement a, JsonElement b, Action cancel)
    {
        cancel();
        return ModelParameterSnapshot.Equivalent(a, b);
    }
}
