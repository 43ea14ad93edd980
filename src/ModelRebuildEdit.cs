using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>rebuild_model: rebuilds one body from its history.</summary>
[WireType("rebuild_model")]
internal sealed class ModelRebuildEdit : EditSpec
{
    public string ExpectedLastItemId { get; init; } = "";
}
