/*
 * Adds a revolution of an inline profile to a body: a sketch and profile of the section, then a
 * revolution about a Model space line (the line joins the body's contents as the axis source) that
 * adds to or cuts the body; the part's rebuild makes the revolved shape.
 */
using Multicad;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelRevolutionWriter
{
    internal sealed record Axis(McObjectId Id, Teigha.Geometry.Point3d Start, Teigha.Geometry.Point3d End);

    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelRevolutionEdit);

    /// <summary>A Model space line as a revolution axis, and a valid angle (degrees).</summary>
    internal static Axis ResolveAxis(string handle, double degrees, DocumentState state, Transaction tx)
    {
        Need(double.IsFinite(degrees) && degrees > 0 && degrees <= 360, "INVALID_ARGUMENT", "angle_degrees lies in (0, 360].");
        var id = CadStructureWriter.Find(state.Document.Database, handle);
        Need(tx.GetObject(id, OpenMode.ForRead) is Line line && line.OwnerId == CadWriteSpace.Resolve(state.Document.Database, tx, "model") && line.Length > 0,
            "INVALID_ARGUMENT", "axis_handle names a Model space line.", new { handle });
        var l = (Line)tx.GetObject(id, OpenMode.ForRead);
        return new(McObjectId.FromHandle(id.Handle.Value, ModelProfileDiscovery.DrawingDocument(state).ID), l.StartPoint, l.EndPoint);
    }

    static (Body Body, ModelRevolutionEdit Edit, Axis Axis) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        Need(args.Operations is [ModelRevolutionEdit { Section: not null }], "INVALID_ARGUMENT", "One revolution with a section per request.");
        var e = (ModelRevolutionEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        Operation(e.PartOperation);
        ModelExtrusionFactory.Contour(e.Section!, cancel ?? (() => { }));
        return (b, e, ResolveAxis(e.AxisHandle, e.AngleDegrees, state, tx));
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    /// <summary>Adds the revolution of the profile about the axis.</summary>
    internal static McObjectId Revolve(Body b, SketchProfile profile, Axis axis, double degrees, string operation)
    {
        var feature = b.Solid.AddRevolveFeature(profile.ID, new McGeomParam { ID = axis.Id }, degrees * Math.PI / 180);
        Need(feature is not null, "MODEL_UPDATE_FAILED", "Native revolution creation failed.");
        feature.Name = "Revolution";
        feature.PartOperation = Operation(operation);
        ModelViewFollowers.CompleteInsertion(b.Views, feature.ID);
        return feature.ID;
    }

    /// <summary>The revolution keeps its profile, axis and angle, and the body's volume moved the asked way.</summary>
    internal static void Verify(McObjectId id, McObjectId profile, Axis axis, double degrees, double before, Body b, DocumentState state)
    {
        var f = id.GetObjectOfType<RevolveFeature>();
        var after = Volume(b, state);
        Need(f is not null && f.ProfileID == profile && f.Axis.ID == axis.Id && ModelParameterSnapshot.Near(f.Angle, degrees * Math.PI / 180)
            && (f.PartOperation == PartFeatureOperation.OperCut ? after < before : after > before), "NATIVE_GEOMETRY_MISMATCH",
            "The revolution did not keep its inputs or change the body.", new { volume_before = before, volume_after = after });
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body Body, ModelRevolutionEdit Edit, Axis Axis) p = default;
        var (before, profile) = (0.0, McObjectId.Null);
        return Run(args, state, job, context, log, "MODEL_REVOLUTION_FAILED", "MODEL_REVOLUTION_ADDED: Review the revolved shape and the drawing views of this body.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            b =>
            {
                before = Volume(b, state);
                var (_, made) = ModelExtrusionFactory.CreateProfile(b.Solid, p.Edit.Section!, job.CheckCancellation, _ => { });
                profile = made.ID;
                return Revolve(b, made, p.Axis, p.Edit.AngleDegrees, p.Edit.PartOperation);
            },
            (b, id) => Verify(id, profile, p.Axis, p.Edit.AngleDegrees, before, b, state),
            (_, id, body) => Receipt(args, body) with { revolution_changes = [new(0, body, id.ToString(), "added")] });
    }
}
