using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Which side of a solid's surface a shell wall grows on: inside shrinks (negative offset), outside grows.</summary>
internal static class SolidShellSide
{
    public static double NativeOffset(string side, double size)
    {
        if (!double.IsFinite(size) || size <= 0) throw new DomainException("INVALID_ARGUMENT", "The wall size must be positive.");
        return side switch { "inside" => -size, "outside" => size, _ => throw new DomainException("INVALID_ARGUMENT", "shell_side is inside or outside.") };
    }
}
