using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Decides whether a failed write's outcome can be reported as not started or rolled back.</summary>
internal static class WriteRecovery
{
    /// <summary>
    /// Writes that go through native MultiCAD history or model parameters change the drawing outside
    /// the write transaction, so its rollback does not undo them.
    /// </summary>
    public static bool NotGuaranteed(object arguments) => arguments is ModelParameterArguments
        || arguments is ModifyArguments { Operations: var edits } && edits.Any(edit => edit.GetType().Name.StartsWith("Model", StringComparison.Ordinal));

    /// <summary>
    /// Unknown when a commit was attempted, when cleanup failed, or when the write started and its
    /// rollback is not guaranteed; otherwise the transaction's rollback settles it.
    /// </summary>
    public static bool UnknownFailure(bool writeStarted, bool commitAttempted, bool cleanupFailed, bool notGuaranteed)
        => commitAttempted || cleanupFailed || (writeStarted && notGuaranteed);
}
