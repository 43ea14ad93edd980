using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>What a body's mesh says about a feature's effect: its volume (0 for an empty solid).</summary>
internal static class ModelFeatureOracle
{
    internal sealed record Metrics(double Volume);

    internal static Metrics Read(Solid3d body) => new(body.IsNull ? 0 : body.MassProperties.Volume);
}
