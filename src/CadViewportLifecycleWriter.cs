/*
 * After commit: every viewport a deletion named is erased, and the receipt reports it.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadViewportLifecycleWriter
{
    /// <summary>
    /// No transaction is opened; only each planned id's erased flag and handle are read, and an
    /// index missing from planned throws.
    /// </summary>
    internal static void VerifyCommitted(List<CadStructureWriter.Item> items, Dictionary<int, ObjectId> planned, StructureChange[] changes, Database db, Action cancel)
    {
        foreach (var item in items)
        {
            cancel();
            var id = planned[item.Index];
            // The receipt must hold a change with the same index whose handle equals the id's
            // normalized handle.
            if (!id.IsErased || !changes.Any(c => c.index == item.Index && c.target.handle == Validation.NormalizeHandle(id.Handle.ToString())))
                throw new DomainException("NATIVE_VIEWPORT_MISMATCH", "A deleted viewport remains or is missing from the receipt.", false, new { index = item.Index });
        }
    }
}
