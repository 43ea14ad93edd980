using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// inspect_objects' erase_assessment: plans the erase of the requested handles as the erase write
/// would, inside the read's transaction, and reports what it would remove or why it would be refused.
/// </summary>
internal static class CadEraseAssessment444
{
    public static EraseAssessment444 Read(Arguments args, DocumentState state, Transaction tr, string instance, CancellationToken cancellation)
    {
        var handles = args.Handles!;
        var erase = new ModifyArguments(instance, state.Id, state.Revision, "", "Millimeters", [new EraseSpec(handles)]);
        try { return ModelBodyEraseWriter429.ReadAssessment(erase, state, tr, cancellation.ThrowIfCancellationRequested); }
        catch (DomainException refusal) { return EraseAssessment444.Refused(handles, refusal.Error); }
    }
}
