using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Whether erasing the requested handles would be allowed now, what it would remove (each target,
/// and the native history items that go with model bodies), or the refusal the erase would meet.
/// </summary>
internal sealed record EraseAssessment(bool eligible, string[] requested, EraseAssessmentTarget[] targets, string[] transient_native_ids, DomainError? refusal)
{
    public static EraseAssessment Eligible(string[] requested, EraseAssessmentTarget[] targets, string[] transient) => new(true, requested, targets, transient, null);
    public static EraseAssessment Refused(string[] requested, DomainError refusal) => new(false, requested, [], [], refusal);
}
