namespace NanoCADBridge;

/// <summary>A profile swept along a straight path: built as its extrusion.</summary>
internal sealed class SweptSolidSpec : ExtrudedSolidSpec
{
}
