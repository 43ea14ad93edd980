using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A manufacturing feature (hole, thread, pattern, mirror, loft, sweep) added to a body, with its stored parameters.</summary>
internal sealed record ModelManufacturingChange(string kind, EntityRef body, string body_id, string feature_id, object parameters, object? datum);
