/*
 * After commit: every edited paper viewport holds the state Preview planned for it.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadViewportWriter
{
    /// <summary>
    /// The planned viewports, keyed by item index, carry the state Preview expected and are
    /// compared field by field.
    /// </summary>
    internal static void VerifyCommitted(List<CadStructureWriter.Item> items, Dictionary<int, Viewport> planned, Database db, Action cancel)
    {
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var item in items)
        {
            cancel();
            var expected = planned[item.Index];
            // An erased target fails before it is opened. CenterPoint uses IsEqualTo's default
            // tolerance, while view centre, sizes and view height use a fixed absolute bound of
            // 1e-9, and Locked and On must match exactly.
            if (item.Target.IsErased || tr.GetObject(item.Target, OpenMode.ForRead) is not Viewport actual
                || !actual.CenterPoint.IsEqualTo(expected.CenterPoint) || actual.ViewCenter.GetDistanceTo(expected.ViewCenter) > 1e-9
                || Math.Abs(actual.Width - expected.Width) > 1e-9 || Math.Abs(actual.Height - expected.Height) > 1e-9
                || Math.Abs(actual.ViewHeight - expected.ViewHeight) > 1e-9 || actual.Locked != expected.Locked || actual.On != expected.On)
                throw new DomainException("NATIVE_VIEWPORT_MISMATCH", "A committed viewport differs from its requested state.", false, new { index = item.Index });
        }
    }
}
