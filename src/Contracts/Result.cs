/*
 * Builds the response line for one request, either a success with its data or a failure with its
 * error.
 */
namespace NanoCAD.Contracts;

/// <summary>One response line: the outcome of one request.</summary>
public sealed record Result(string? request_id, bool success, object? data, DomainError? error, ReadContext? context, string[] warnings)
{
    public static Result Ok(string? requestId, object? data, ReadContext? context, string[] warnings) => new(requestId, true, data, null, context, warnings);
    /// <summary>
    /// A failure has no data and an empty warnings array, but can still report the context it was
    /// read in.
    /// </summary>
    public static Result Fail(string? requestId, DomainError error, ReadContext? context) => new(requestId, false, null, error, context, []);
}
