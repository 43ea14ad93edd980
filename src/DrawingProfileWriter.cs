/*
 * drawing_profile: replaces a polyline's vertices with straight segments through new points, in
 * the polyline's own plane. Resolve refuses too few points, points off the plane and repeated
 * neighbours; Execute rebuilds the vertices and reads them back.
 */
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class DrawingProfileWriter
{
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(edit => edit is DrawingProfileEdit);

    /// <summary>The edit's points in the polyline's plane coordinates.</summary>
    static (int Index, Polyline Polyline, Point2d[] Points, bool Closed)[] Resolve(ModifyArguments args, Database db, Transaction tr, Action cancel)
    {
        var space = CadEdits.Space(args, db, tr);
        return CadEdits.Edits<DrawingProfileEdit>(args.Operations).SelectMany((edit, index) =>
        {
            // An open profile needs one segment (two points), a closed one a real loop (three
            // points), so two points closed is refused.
            CadEdits.Need(edit.Points.Length >= (edit.Closed ? 3 : 2), "A profile needs at least two points, three when closed.");
            CadEdits.Need(edit.Points.All(p => double.IsFinite(p.X + p.Y + p.Z)), "Profile points must be finite.", "INVALID_GEOMETRY");
            return edit.Handles.Select(handle =>
            {
                // Each handle of the edit gets its own plan, because the plane check depends on
                // that polyline's normal and elevation.
                var polyline = CadEdits.Entity<Polyline>(db, tr, space, handle, cancel);
                var toPlane = Matrix3d.WorldToPlane(polyline.Normal);
                // Points arrive in WCS; WorldToPlane maps them into the polyline's plane system,
                // where a point on the plane has Z equal to the elevation.
                var local = edit.Points.Select(p => new Point3d(p.X, p.Y, p.Z).TransformBy(toPlane)).ToArray();
                // Example: normal (0,0,1) and elevation 5 accept (1,2,5) but refuse (1,2,5.001),
                // since the tolerance is 1e-7.
                CadEdits.Need(local.All(p => Math.Abs(p.Z - polyline.Elevation) <= 1e-7), "Every profile point must lie in the polyline's plane.", "INVALID_GEOMETRY", new { handle });
                var points = local.Select(p => new Point2d(p.X, p.Y)).ToArray();
                // Each point is paired with the next, wrapping the last back to the first; the
                // wrap pair counts only when closed. With three open points the pairs (0,1) and
                // (1,2) are checked; closed adds (2,0). Points that are not neighbours may still
                // coincide.
                CadEdits.Need(points.Select((p, i) => (p, q: points[(i + 1) % points.Length], i)).Where(s => edit.Closed || s.i < points.Length - 1).All(s => s.p.GetDistanceTo(s.q) > 1e-9),
                    "Neighbouring profile points must differ.", "DEGENERATE_GEOMETRY", new { handle });
                // Only 2D coordinates are kept; the polyline keeps its existing elevation and
                // normal.
                return (index, polyline, points, edit.Closed);
            });
        }).ToArray();
    }

    /// <summary>
    /// Validation alone; the resolved plans are discarded.
    /// </summary>
    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tr, Action cancel)
        => Resolve(args, state.Document.Database, tr, cancel);

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
        => CadEdits.Run(state, job, context, log, "drawing_profile", (db, tr, started) =>
        {
            // Resolution repeats inside the write transaction so the checks hold against the
            // current state.
            var plans = Resolve(args, db, tr, job.CheckCancellation);
            started();
            var changes = plans.Select(plan =>
            {
                job.CheckCancellation();
                // All existing vertices are removed from the end before the new ones are added, so
                // no old vertex or bulge survives.
                var polyline = (Polyline)tr.GetObject(plan.Polyline.ObjectId, OpenMode.ForWrite);
                while (polyline.NumberOfVertices > 0) polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
                // Bulge 0 and zero widths make every segment a straight line of constant zero
                // width.
                for (int i = 0; i < plan.Points.Length; i++) polyline.AddVertexAt(i, plan.Points[i], 0, 0, 0);
                polyline.Closed = plan.Closed;
                // The read-back requires the same vertex count, closed flag, only line segments
                // and each vertex within 1e-9 of its requested point.
                CadEdits.Need(polyline.NumberOfVertices == plan.Points.Length && polyline.Closed == plan.Closed && polyline.IsOnlyLines
                    && plan.Points.Select((p, i) => polyline.GetPoint2dAt(i).GetDistanceTo(p)).All(d => d <= 1e-9), "The polyline did not keep the requested profile.", "NATIVE_GEOMETRY_MISMATCH");
                // The label records whether the rebuilt profile is closed or open.
                return new DrawingProfileChange(plan.Index, CadEdits.Ref(args, polyline.ObjectId), plan.Closed ? "closed_profile" : "open_profile");
            }).ToArray();
            return CadEdits.Modified(args, changes.Select(change => change.target)) with { drawing_profile_changes = changes };
        });
}
