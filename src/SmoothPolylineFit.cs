namespace NanoCADBridge;

/// <summary>
/// How well a smooth polyline's arcs follow each other: whether it passes through every requested
/// point, and the largest turn of direction where two arcs meet (0 means tangent everywhere).
/// </summary>
internal sealed record SmoothPolylineFit(int entity_index, string? handle, int vertex_count, bool closed, bool passes_through_points, double max_join_turn);
