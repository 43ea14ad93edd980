namespace NanoCADBridge;

/// <summary>A drawing view by its entity handle (as the bridge writes it), with the name the client expects it to have.</summary>
internal sealed record DrawingViewTarget(string Handle, string? ExpectedName);
