namespace NanoCADBridge;

/// <summary>One dimension point bound to a source: role xline1 or xline2, the source's handle and the snap (start, end, mid, center).</summary>
internal sealed record DimensionAssociationBinding(string Role, string Handle, string Snap);
