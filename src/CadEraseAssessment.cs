using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// inspect_objects' erase_assessment: plans the erase of the requested handles as the erase write
/// would, inside the read's transaction, and reports what it would remove or why it would be refused.
/// </summary>
internal static class CadEraseAssessment
{
    public static EraseAssessment Read(Arguments args, DocumentState state, Transaction tr, string instance, CancellationToken cancellation)
    {
        var handles = args.Handles!;
        var erase = new ModifyArguments(instance, state.Id, state.Revision, "", "Millimeters", [new EraseSpec(handles)]);
        Action cancel = cancellation.ThrowIfCancellationRequested;
        try
        {
            // Native model roots are planned by the whole-model erase; ordinary entities by the generic erase.
            if (ModelBodyEraseWriter.Handles(erase, state, tr)) return ModelBodyEraseWriter.ReadAssessment(erase, state, tr, cancel);
            var db = state.Document.Database;
            CadModifier.Preview(erase, CadModifier.Resolve(erase, db, tr, cancel), tr, cancel);
            return EraseAssessment.Eligible(handles, handles.Select(handle =>
            {
                var entity = (Entity)tr.GetObject(CadStructureWriter.Find(db, handle), OpenMode.ForRead);
                return new EraseAssessmentTarget(new EntityRef(instance, state.Id, Validation.NormalizeHandle(handle)), EntityAdapter.Summary(entity, entity.OwnerId, instance, state.Id).type, "ordinary", null, []);
            }).ToArray(), []);
        }
        catch (DomainException refusal) { return EraseAssessment.Refused(handles, refusal.Error); }
    }
}
