namespace NanoCADBridge;

/// <summary>delete_sketch_constraints: removes the relations ConstraintIds of the sketch SketchId of the body Handles[0].</summary>
internal sealed class DeleteSketchConstraints : EditSpec
{
    public string SketchId { get; init; } = "";
    public string[] ConstraintIds { get; init; } = [];
}
