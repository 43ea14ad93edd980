using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A fillet or chamfer added to a body: the edges it took, its size and the body's volume before and after.</summary>
internal sealed record ModelEdgeFeatureChange(EntityRef source, EntityRef body, string body_id, string feature_id, string parameter_id, string kind, string[] edges, double size, double volume_before, double volume_after, bool replaced);
