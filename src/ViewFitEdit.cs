using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Fits the active view to the named objects, keeping its direction; Padding is the margin as a fraction of the fitted size.</summary>
[WireType("fit_view")]
internal sealed class ViewFitEdit : StructureEdit
{
    public string[] Handles { get; init; } = [];
    public double Padding { get; init; } = 0.05;
}
