/*
 * Binds a mirror edit to a datum plane the client read earlier, and rechecks that plane when the
 * edit is resolved, before the write and after it. Resolve looks first among the document
 * construction planes and then among the body's work planes. It builds a Binding holding the
 * plane, the body's normalized handle when the body hosts the plane, a warning when it does not,
 * and the client's token. Current describes the plane again and compares tokens, so PreWrite and
 * Verify both fail with STALE_DATUM once anything the token covers has changed.
 */
using Multicad;
using Multicad.Constants;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// A mirror about a datum plane read earlier: a document construction plane or a work plane of the
/// mirrored body, still as the client read it (its token), before and after the write.
/// </summary>
internal static class ModelDatumPlaneMirror
{
    internal sealed record Source(WorkPlane Plane, string? BodyHandle);
    internal sealed record Scope(Mc3dSolid Body, string[] Warnings);
    internal sealed record Binding(Source Datum, Scope Part, string Token);

    static ModelDatumPlaneRead Current(Binding b, Action cancel)
    {
        cancel();
        var read = ModelDatumPlaneReader.Describe(b.Datum.Plane, b.Datum.BodyHandle);
        // Describe recomputes the token over every field, so any change to the plane's position,
        // definition or status breaks equality; an erased plane is refused even when its token
        // still matches.
        if (read.datum_token != b.Token || read.status == nameof(McItemStatus.Erased))
            throw new DomainException("STALE_DATUM", "The datum plane changed since it was read; read it again.", false, new { datum_id = read.datum_id });
        return read;
    }

    internal static Binding Resolve(string datumId, string expectedToken, Mc3dSolid body, ModifyArguments args, DocumentState state, Transaction tx, Action cancel,
        ModelViewFollowers.Snapshot views)
    {
        var history = ModelProfileDiscovery.DrawingDocument(state).Get3dHistory();
        // GetGCSElement is called for every GCSElementType value and ids are compared
        // case-insensitively; only when no construction plane matches does the lookup fall through
        // to the body's work planes.
        var plane = Enum.GetValues<GCSElementType>().Select(history.GetGCSElement).FirstOrDefault(p => p.ID.ToString().Equals(datumId, StringComparison.OrdinalIgnoreCase))
            ?? ModelProfileDiscovery.Find<WorkPlane>(body, datumId, cancel);
        if (plane.IsSuppressed) throw new DomainException("PRECONDITION_FAILED", "A suppressed datum plane cannot carry a mirror.", false, new { datum_id = datumId });
        var own = plane.HostSolidID == body.ID;
        // The token includes body_handle, so the handle passed to Describe must match the one the
        // client read with; own decides both that handle and whether the shared-plane warning is
        // attached.
        var b = new Binding(new(plane, own ? Validation.NormalizeHandle(ModelHistoryEditGuard.CurrentRepresentation(body, state, tx, cancel).Handle.ToString()) : null),
            new(body, own ? [] : ["MIRROR_DATUM_SHARED: The mirror depends on a document construction plane; moving it moves the mirror."]), expectedToken);
        Current(b, cancel);
        return b;
    }

    internal static void PreWrite(Binding b, ModifyArguments args, DocumentState state, Action cancel) => Current(b, cancel);

    /// <summary>The datum is unchanged and the mirror depends on it.</summary>
    internal static ModelDatumPlaneRead Verify(Binding b, Mc3dSolid body, McObjectId mirror, ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        if (mirror.GetObjectOfType<MirrorFeature>()?.GetDependsOn(false, false).Contains(b.Datum.Plane.ID) != true || mirror.GetObjectOfType<HistoryItem>()!.HostSolidID != body.ID)
            throw new DomainException("MODEL_STATE_UNAVAILABLE", "The mirror does not depend on its datum plane.", false);
        return Current(b, cancel);
    }
}
