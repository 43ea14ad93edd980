/*
 * Refuses create and modify requests whose target_space is anything other than model or paper.
 */
using NanoCADBridge;

namespace NanoCAD.Contracts;

/// <summary>Checks the target_space a write names: model or paper.</summary>
internal static class WriteSpace
{
    public static void Check(CreateArguments args) => Check(args.TargetSpace);
    public static void Check(ModifyArguments args) => Check(args.TargetSpace);

    static void Check(string? space)
    {
        // Null is refused as well, because only these two exact lowercase strings match.
        if (space is not ("model" or "paper")) throw new DomainException("INVALID_ARGUMENT", "target_space must be model or paper.");
    }
}
