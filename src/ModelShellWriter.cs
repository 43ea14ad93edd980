/*
 * Adds a shell to a body: its open faces come from a face read whose token must still hold and must
 * be planar; the part's rebuild hollows the body's solid: inside its faces the body loses volume,
 * outside them its extents grow.
 */
using System.Globalization;
using System.Text.Json;
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

/// <summary>
/// Creates a shell feature on a body. Resolve turns the request into a Plan of planar face ids plus
/// the body's volume and size, Execute adds the feature, and Verify checks the rebuilt solid
/// against that Plan.
/// </summary>
internal static class ModelShellWriter
{
    /// <summary>
    /// Volume and Size are baselines taken before the write, so Verify can tell whether the shell
    /// removed volume or enlarged the extents.
    /// </summary>
    sealed record Plan(Body Body, ModelShellEdit Edit, List<McObjectId> Faces, double Volume, double Size);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelShellEdit);

    static Plan Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        Need(args.Operations is [ModelShellEdit], "INVALID_ARGUMENT", "One shell edit per request.");
        var e = (ModelShellEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        Need(double.IsFinite(e.Thickness) && e.Thickness > 0, "INVALID_ARGUMENT", "thickness is a finite positive length.");
        // Cancellation reaches the face read only through the action; the token argument is None.
        var read = Wire.Element(ModelFaceReader.Capture(b.Source, state, args.BridgeId, CancellationToken.None, cancel));
        // The token must equal the one in the request exactly, or the caller has to read the faces
        // again.
        Need(read.GetProperty("face_token").GetString() == e.FaceToken, "STALE_TOPOLOGY", "Read current native model faces.");
        // Ids that differ only in case count once, so ["F1","f1"] yields a single open face.
        var faces = e.OpenFaceIds.Distinct(StringComparer.OrdinalIgnoreCase).Select(id =>
        {
            // When no face matches, SingleOrDefault returns a default JsonElement whose ValueKind
            // is Undefined, and the next check rejects it.
            var face = read.GetProperty("faces").EnumerateArray().SingleOrDefault(f => f.GetProperty("model_face_id").GetString()!.Equals(id, StringComparison.OrdinalIgnoreCase));
            Need(face.ValueKind == JsonValueKind.Object, "SUBENTITY_NOT_FOUND", "Selected face is not current.", new { face_id = id });
            Need(face.TryGetProperty("plane", out var plane) && plane.ValueKind == JsonValueKind.Object, "UNSUPPORTED_FACE_TYPE", "Open faces of a shell are planar.", new { face_id = id });
            // The face's marker string is parsed with the invariant culture and combined with the
            // body solid's id into the subentity id passed as an open face.
            return McObjectId.FromGsMarker(b.Solid.ID, long.Parse(face.GetProperty("marker").GetString()!, CultureInfo.InvariantCulture));
        }).ToList();
        var solid = (Solid3d)tx.GetObject(b.Source, OpenMode.ForRead);
        return new(b, e, faces, ModelFeatureOracle.Read(solid).Volume, Size(solid));
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    /// <summary>
    /// Length of the diagonal of the extents, or 0 for a null solid; for example, extents from
    /// (0,0,0) to (3,4,0) give 5.
    /// </summary>
    static double Size(Solid3d solid) => solid.IsNull ? 0 : solid.GeometricExtents.MinPoint.DistanceTo(solid.GeometricExtents.MaxPoint);

    /// <summary>The shell holds its thickness and open faces, and the body lost volume (inside) or grew in extent (outside).</summary>
    internal static void Verify(ThicknessFeature shell, double thickness, bool? outside, double volumeBefore, double sizeBefore, DocumentState state, Action cancel)
    {
        using var tx = state.Document.Database.TransactionManager.StartTransaction();
        // Reads the solid that currently represents the shell's host, in a transaction of its own,
        // so the figures describe the body as it stands when Verify runs.
        var solid = (Solid3d)tx.GetObject(ModelHistoryEditGuard.CurrentRepresentation(shell.HostSolidID.GetObjectOfType<Mc3dSolid>()!, state, tx, cancel), OpenMode.ForRead);
        var (volume, size) = (ModelFeatureOracle.Read(solid).Volume, Size(solid));
        // With outside null only the thickness is checked. With true the diagonal must strictly
        // exceed sizeBefore, and with false the volume must strictly fall below volumeBefore.
        Need(ModelParameterSnapshot.Near(shell.GetFaceThickness(McObjectId.Null), thickness) && (outside is null || (outside.Value ? size > sizeBefore : volume < volumeBefore)),
            "NATIVE_GEOMETRY_MISMATCH", "The shell did not keep its thickness or hollow the body.", new { volume_before = volumeBefore, volume_after = volume, size_before = sizeBefore, size_after = size });
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        Plan? p = null;
        return Run(args, state, job, context, log, "MODEL_SHELL_FAILED", "MODEL_SHELL_ADDED: Review the wall thickness and the drawing views of this body.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            b =>
            {
                // Outside maps to the reverse direction, otherwise forward.
                var shell = b.Solid.AddThicknessFeature(p!.Faces, p.Edit.Thickness, p.Edit.Outside ? FeatureDirection.Reverse : FeatureDirection.Forward);
                Need(shell is not null, "MODEL_UPDATE_FAILED", "Native shell creation failed.");
                shell.Name = "Shell";
                ModelViewFollowers.CompleteInsertion(b.Views, shell.ID);
                return shell.ID;
            },
            (_, id) =>
            {
                var shell = id.GetObjectOfType<ThicknessFeature>()!;
                // The faces are compared as sets, so their order does not matter; a null OutFaces
                // fails the check.
                Need(shell.OutFaces?.ToHashSet().SetEquals(p!.Faces) == true, "MODEL_UPDATE_FAILED", "Native shell lost its open faces.");
                Verify(shell, p.Edit.Thickness, p.Edit.Outside, p.Volume, p.Size, state, job.CheckCancellation);
            },
            (_, id, body) => Receipt(args, body) with { shell_changes = [new(0, body, id.ToString(), p!.Edit.Thickness)] });
    }
}
