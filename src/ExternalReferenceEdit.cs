namespace NanoCADBridge;

/// <summary>Attaches an external reference (a drawing or a raster image file) at Position and Scale in the current space, named Name or the file's name.</summary>
internal sealed class ExternalReferenceEdit : StructureEdit
{
    public required string Path { get; init; }
    public string? Name { get; init; }
    public Point2 Position { get; init; } = new(0, 0);
    public double Scale { get; init; } = 1;
}
