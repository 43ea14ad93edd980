namespace NanoCADBridge;

/// <summary>A body's axis-aligned bounds in WCS.</summary>
internal sealed record SolidStockBounds(double[] min, double[] max);
