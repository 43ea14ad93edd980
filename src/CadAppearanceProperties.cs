using Teigha.Colors;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Reads appearance values in their wire form.</summary>
internal static class CadAppearanceProperties
{
    /// <summary>by_layer, by_block, or the alpha as a percentage of transparency (0 opaque, 90 at most in the host's UI).</summary>
    public static object ReadTransparency(Transparency transparency) => transparency.IsByLayer ? new { method = "by_layer", percent = (int?)null }
        : transparency.IsByBlock ? new { method = "by_block", percent = (int?)null }
        : new { method = "by_alpha", percent = (int?)(int)Math.Round((255 - transparency.Alpha) * 100 / 255.0) };

    public static string? ReadDescription(LayerTableRecord layer) => string.IsNullOrEmpty(layer.Description) ? null : layer.Description;
}
