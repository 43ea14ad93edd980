using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One entity an erase would remove: ordinary, or the native owner of a model body with the history contents that go with it.</summary>
internal sealed record EraseAssessmentTarget(EntityRef target, string type, string kind, string? body_id, string[] owned_contents);
