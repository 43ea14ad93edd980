using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A sketch constraint an edit added or removed: its kind, the geometry it binds and its driving variable.</summary>
internal sealed record SketchConstraintChange(string sketch_id, string constraint_id, string kind, object? first, object? second, string? variable_id, object? value, object? third);
