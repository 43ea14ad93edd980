namespace NanoCAD.Contracts;

/// <summary>A refusal the bridge reports to the client as its DomainError.</summary>
public sealed class DomainException : Exception
{
    public DomainException(string code, string message, bool retryable = false, object? details = null) : base(message)
    { Error = new DomainError(code, message, retryable, details); }

    public DomainError Error { get; }
}
