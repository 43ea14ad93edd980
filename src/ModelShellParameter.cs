using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Finds which document variable drives a shell's common thickness.</summary>
internal static class ModelShellParameter
{
    internal sealed record Binding(McObjectId Variable, string Role, string Unit, double Value);

    /// <summary>
    /// The shell's own variables whose value is its common thickness; none when no variable holds it,
    /// and SHELL_PARAMETER_AMBIGUOUS when more than one does.
    /// </summary>
    internal static IReadOnlyList<Binding> Observe(ThicknessFeature shell, Action cancel)
    {
        var thickness = shell.GetFaceThickness(McObjectId.Null);
        var hits = ModelHoleParameter.Hosted(shell, cancel).Where(v => ModelParameterSnapshot.Near(v.Value, thickness))
            .Select(v => new Binding(v.Id, "shell_thickness", "Millimeters", v.Value)).ToList();
        if (hits.Count > 1) throw new DomainException("SHELL_PARAMETER_AMBIGUOUS", "More than one shell variable holds the thickness value.");
        return hits;
    }
}
