/*
 * A circle to create, given by its centre and radius.
 */
namespace NanoCADBridge;

internal sealed class CircleSpec : EntitySpec
{
    public required Point2 Center { get; init; }
    public double Radius { get; init; }
}
