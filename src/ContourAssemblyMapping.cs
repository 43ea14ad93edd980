using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A contour assembled from several source curves.</summary>
internal sealed record ContourAssemblyMapping(int index, EntityRef[] sources, EntityRef contour);
