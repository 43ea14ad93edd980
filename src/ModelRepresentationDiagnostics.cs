namespace NanoCADBridge;

/// <summary>The details of a failed native model write: where it stopped and what it touched.</summary>
internal static class ModelRepresentationDiagnostics
{
    internal static object Error(string code, string stage, string message, string? bodyId, string? itemId, string? cleanupError, object? context, string sourceHandle) =>
        new { cause = code, stage, message, body_id = bodyId, item_id = itemId, cleanup_error = cleanupError, source_handle = sourceHandle, context };
}
