/*
 * The matrix of each transform edit, and the check that transformed plane curves (arcs, circles,
 * ellipses, splines, polylines) come out of Commit as they were left in the transaction: their
 * geometry is sampled while the transaction is open and compared after it is disposed.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadPlaneCurveTransforms
{
    /// <summary>One transformed plane curve: its samples and normal at capture.</summary>
    internal sealed record Check(ObjectId Id, string Handle, double[][] Samples, double[] Normal);

    /// <summary>
    /// The world matrix of a move, rotation (about Z through the center), uniform scale or 2D
    /// mirror (about the vertical plane through the two points); null for any other edit.
    /// </summary>
    internal static Matrix3d? Frame(EditSpec edit) => edit switch
    {
        MoveSpec m => Matrix3d.Displacement(new Vector3d(m.Displacement.X, m.Displacement.Y, m.Displacement.Z)),
        RotateSpec r => Matrix3d.Rotation(r.Angle, Vector3d.ZAxis, new Point3d(r.Center.X, r.Center.Y, r.Center.Z)),
        ScaleSpec s => Matrix3d.Scaling(s.Factor, new Point3d(s.Center.X, s.Center.Y, s.Center.Z)),
        Mirror2dSpec m => Matrix3d.Mirroring(new Plane(new Point3d(m.First.X, m.First.Y, 0),
            new Vector3d(m.Second.Y - m.First.Y, m.First.X - m.Second.X, 0).GetNormal())),
        _ => null,
    };

    static bool PlaneCurve(DBObject value) => value is Arc or Circle or Ellipse or Spline or Polyline;

    static (double[][] Samples, double[] Normal) Sample(Curve curve)
    {
        var samples = Enumerable.Range(0, 9).Select(i => curve.GetPointAtParameter(curve.StartParam + (curve.EndParam - curve.StartParam) * i / 8).ToArray()).ToArray();
        var normal = curve is Spline ? Array.Empty<double>() : new[] { curve.Normal.X, curve.Normal.Y, curve.Normal.Z };
        return (samples, normal);
    }

    /// <summary>Samples every modified plane curve that a transform edit named, in the open transaction.</summary>
    internal static Check[] CaptureCommitted(ModifyArguments args, ModifiedEntities payload, Database db, Transaction tr, Action cancel)
    {
        var modified = payload.modified.Select(r => r.handle).ToHashSet(StringComparer.Ordinal);
        var checks = new List<Check>();
        foreach (var handle in args.Operations.Where(op => Frame(op) is not null).SelectMany(op => op.Handles)
                     .Select(Validation.NormalizeHandle).Distinct(StringComparer.Ordinal).Where(modified.Contains))
        {
            cancel();
            var id = CadStructureWriter.Find(db, handle);
            if (tr.GetObject(id, OpenMode.ForRead) is not Curve curve || !PlaneCurve(curve)) continue;
            var (samples, normal) = Sample(curve);
            checks.Add(new Check(id, handle, samples, normal));
        }
        return checks.ToArray();
    }

    /// <summary>Reopens each curve after the transaction and requires the same samples within 1e-9 of the drawing's size.</summary>
    internal static void VerifyCommitted(Check[] checks, Database db, Action cancel)
    {
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var check in checks)
        {
            cancel();
            if (check.Id.IsErased || tr.GetObject(check.Id, OpenMode.ForRead) is not Curve curve)
                throw new DomainException("NATIVE_PLANE_TRANSFORM_MISMATCH", "A transformed plane curve is no longer resident.", false, new { handle = check.Handle });
            var (samples, normal) = Sample(curve);
            var scale = Math.Max(1, check.Samples.SelectMany(p => p).Max(Math.Abs));
            if (!samples.Zip(check.Samples).All(p => p.First.Zip(p.Second).All(v => Math.Abs(v.First - v.Second) <= 1e-9 * scale))
                || !normal.Zip(check.Normal).All(v => Math.Abs(v.First - v.Second) <= 1e-9))
                throw new DomainException("NATIVE_PLANE_TRANSFORM_MISMATCH", "A transformed plane curve differs after commit from its transformed state.", false, new { handle = check.Handle });
        }
    }
}
