/*
 * A straight segment between two required plane points.
 */
namespace NanoCADBridge;

internal sealed class LineSpec : EntitySpec
{
    public required Point2 Start { get; init; }
    public required Point2 End { get; init; }
}
