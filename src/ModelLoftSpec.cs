namespace NanoCADBridge;

/// <summary>A loft through inline Sections (each a profile on its plane), optionally along PathHandle or guided by rails (each a list of curve handles).</summary>
internal sealed class ModelLoftSpec
{
    public ModelExtrusionSpec[] Sections { get; init; } = [];
    public string[][] GuideHandles { get; init; } = [];
    public string? PathHandle { get; init; }
}
