using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One handle's outcome in inspect_objects.</summary>
internal sealed record ItemResult(string handle, bool success, EntityDetail? entity, DomainError? error);
