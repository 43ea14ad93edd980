namespace NanoCADBridge;

/// <summary>Rules over a modify_structure batch as a whole.</summary>
internal static class StructureWriteValidation
{
    /// <summary>
    /// True when no operation carries a coordinate or size: layer settings, layout lifecycle and
    /// style renames and deletions, which are independent of drawing units. An empty batch is not.
    /// </summary>
    public static bool IsSettingsOnly(StructureEdit[] operations) => operations.Length > 0 && operations.All(op =>
        op is LayerEdit or StructureLifecycleEdit or NativeStyleEdit { Operation: "rename_style" or "delete_style" });
}
