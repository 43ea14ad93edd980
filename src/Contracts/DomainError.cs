namespace NanoCAD.Contracts;

/// <summary>The error of a failed request as the client receives it.</summary>
public sealed record DomainError(string code, string message, bool retryable = false, object? details = null);
