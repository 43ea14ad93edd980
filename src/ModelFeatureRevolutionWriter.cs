/*
 * Adds a revolution of an existing profile of a body about a Model space line. The profile's sketch
 * curves, read in its plane, give the outline the writer revolves into the body's solid.
 */
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelFeatureRevolutionWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelFeatureRevolutionEdit);

    /// <summary>The sketch's curves, in order, as contour pieces in its plane; its plane as a spec.</summary>
    static (ModelExtrusionFactory.Piece[], SketchPlaneSpec) Contour(PlanarSketch sketch)
    {
        var plane = sketch.Plane;
        var (o, u, v, n) = (plane.Origin, plane.DirU, plane.DirV, plane.Normal);
        Point2 L(Multicad.Geometry.Point3d p) => new((p - o).DotProduct(u), (p - o).DotProduct(v));
        var pieces = sketch.GetAllItemsGeometry().Values.Select(g =>
        {
            if (g.LineSeg is { } line) return new ModelExtrusionFactory.Piece("line", L(line.StartPoint), L(line.EndPoint), L(line.StartPoint), 0, 0);
            var arc = g.CircArc ?? throw new DomainException("INVALID_GEOMETRY", "The profile holds a curve that is not a line or an arc.", false);
            var sweep = (arc.EndAng - arc.StartAng) * Math.Sign(arc.Normal.DotProduct(n));
            var c = L(arc.Center);
            return Math.Abs(Math.Abs(sweep) - 2 * Math.PI) < 1e-9
                ? new ModelExtrusionFactory.Piece("circle", new(c.X + arc.Radius, c.Y), new(c.X + arc.Radius, c.Y), c, arc.Radius, 2 * Math.PI)
                : new ModelExtrusionFactory.Piece("arc", L(arc.StartPoint), L(arc.EndPoint), c, arc.Radius, sweep);
        }).ToArray();
        Need(pieces.Length > 0, "INVALID_GEOMETRY", "The profile's sketch holds no curves.");
        return (pieces, new(new(o.X, o.Y, o.Z), new(u.X, u.Y, u.Z), new(v.X, v.Y, v.Z)));
    }

    static (Body Body, ModelFeatureRevolutionEdit Edit, SketchProfile Profile, ModelRevolutionWriter.Axis Axis) Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action cancel)
    {
        Need(args.Operations is [ModelFeatureRevolutionEdit], "INVALID_ARGUMENT", "One revolution per request.");
        var e = (ModelFeatureRevolutionEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        Operation(e.PartOperation);
        var profile = Feature<SketchProfile>(b, e.ProfileId, cancel);
        Need(!profile.IsSuppressed && profile.Status.ToString() == "Ok" && profile.ParentSketchID.GetObjectOfType<PlanarSketch>() is not null,
            "PRECONDITION_FAILED", "The profile and its sketch must be healthy.");
        return (b, e, profile, ModelRevolutionWriter.ResolveAxis(e.AxisHandle, e.AngleDegrees, state, tx));
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action cancel) => Resolve(args, state, tx, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        (Body Body, ModelFeatureRevolutionEdit Edit, SketchProfile Profile, ModelRevolutionWriter.Axis Axis) p = default;
        var before = 0.0;
        return Run(args, state, job, context, log, "MODEL_REVOLUTION_FAILED", "MODEL_REVOLUTION_ADDED: Review the revolved shape and the drawing views of this body.",
            tx => (p = Resolve(args, state, tx, job.CheckCancellation)).Body,
            b =>
            {
                before = Volume(b, state);
                var (pieces, plane) = Contour(p.Profile.ParentSketchID.GetObjectOfType<PlanarSketch>()!);
                return ModelRevolutionWriter.Revolve(b, p.Profile, plane, pieces, p.Axis, p.Edit.AngleDegrees, p.Edit.PartOperation, state);
            },
            (b, id) => ModelRevolutionWriter.Verify(id, p.Profile.ID, p.Axis, p.Edit.AngleDegrees, before, b, state),
            (_, id, body) => Receipt(args, body) with { feature_revolution_mappings = [new(0, body, id.ToString(), "added")] });
    }
}
