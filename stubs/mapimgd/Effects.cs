// Stands in for nanoCAD's managed API (Multicad.Mc3D): nanoCAD is not on these machines.
// What some features do to their body's Solid3d, applied when the body is updated: holes cut
// cylinders, patterns and mirrors repeat their sources' cuts and additions, shells hollow the body,
// rotations turn it. The material a feature removed and added (or its motion) is kept, so that
// suppressing, editing or erasing it puts the body back first. Faces, edges and planes a feature
// refers to are read once (its frame), since later changes renumber the body's faces and edges.
using Teigha.DatabaseServices;
using TG = Teigha.Geometry;

namespace Multicad.Mc3D
{
    internal static class FeatureEffects
    {
        static TG.Point3d P(Geometry.Point3d p) => new(p.X, p.Y, p.Z);
        static TG.Vector3d V(Geometry.Vector3d v) => new(v.X, v.Y, v.Z);
        static (TG.Point3d, TG.Vector3d)? Line(McObjectId id) =>
            Service.GetFEVGeometry(id)?.LineSeg is { } l ? (P(l.StartPoint), (P(l.EndPoint) - P(l.StartPoint)).GetNormal())
            : id.GetObject() is WorkAxis a ? (P(a._position.StartPoint), (P(a._position.EndPoint) - P(a._position.StartPoint)).GetNormal()) : null;
        static TG.Plane? Plane(McObjectId id) => Service.GetFEVGeometry(id)?.Plane is { } p ? new(P(p.Origin), V(p.Normal))
            : id.GetObject() is WorkPlane w ? new(P(w._position.Origin), V(w._position.Normal)) : null;

        /// <summary>The geometry a feature refers to, read from the body as it stands.</summary>
        internal static object? Frame(FeatureEntity f) => f switch
        {
            HoleFeature h when Plane(h._placement.TargetPlaneId) is { } face => (HoleCenter(h, face), face.Normal),
            CircularPatternFeature c => Line(c._axis.ID),
            RectangularPatternFeature r => r._directions.Select(d => Line(d.ID)?.Item2 ?? TG.Vector3d.XAxis).ToArray(),
            MirrorFeature m => Plane(m._plane),
            ThicknessFeature t => (t._openFaces ?? []).Select(Plane).OfType<TG.Plane>().ToArray(),
            _ => null
        };

        /// <summary>A fixed point, or the point at Param1 from the first edge and Param2 from the second, on the side Sector names.</summary>
        static TG.Point3d HoleCenter(HoleFeature h, TG.Plane face)
        {
            var p = h.GetPlacement()!;
            if (p.DefType == IppDefinitionType.Dif_FixedPos) return P(p._position);
            var (a, b) = (Line(p._edges[0].ID), Line(p._edges[1].ID));
            if (a is not var (q1, d1) || b is not var (q2, d2)) return P(p._position);
            var n1 = face.Normal.CrossProduct(d1).GetNormal() * ((p.Sector & 1) == 0 ? p.Param1 : -p.Param1);
            var n2 = face.Normal.CrossProduct(d2).GetNormal() * ((p.Sector & 2) == 0 ? p.Param2 : -p.Param2);
            var (s1, s2) = (q1 + n1, q2 + n2);
            var c = d1.CrossProduct(d2);
            return s1 + d1 * ((s2 - s1).CrossProduct(d2).DotProduct(c) / c.DotProduct(c));
        }

        /// <summary>What decides the effect now; the same key means nothing to redo.</summary>
        internal static string? Key(FeatureEntity f) => f switch
        {
            HoleFeature h => FormattableString.Invariant($"hole|{h.Diameter:R}|{h.Depth:R}|{h.IsFullDepth}|{h._frame}"),
            CircularPatternFeature c => FormattableString.Invariant($"cp|{c.Size}|{c.Angle:R}|{Suppressed(c)}|{Sources(c)}"),
            RectangularPatternFeature r => FormattableString.Invariant($"rp|{r.SizeX}|{r.SizeY}|{r.DistancesX:R}|{r.DistancesY:R}|{Suppressed(r)}|{Sources(r)}"),
            MirrorFeature m => $"m|{m._frame}|{Sources(m)}",
            ThicknessFeature t => FormattableString.Invariant($"shell|{t.GetFaceThickness(McObjectId.Null):R}|{t.Direction}"),
            AssocRotateFeature a => FormattableString.Invariant($"rot|{a.Get(a._x):R}|{a.Get(a._y):R}|{a.Get(a._z):R}"),
            _ => null
        };
        static string Suppressed(ArrayFeature a) => string.Join(",", a._suppressedElements.Select(e => $"{e.Index1}:{e.Index2}"));
        static string Sources(ArrayFeature a) => string.Join(",", a._sources.Select(s => s.GetObject() is FeatureEntity f ? f._applied : null));

        /// <summary>The solids a feature cuts away or adds; a repeat's are its sources', moved.</summary>
        static IEnumerable<(bool Cut, Solid3d Tool)> Tools(FeatureEntity f, Solid3d body)
        {
            switch (f)
            {
                case HoleFeature h when h._frame is (TG.Point3d c, TG.Vector3d n) && h.Diameter > 0:
                    var e = body.GeometricExtents;
                    var (depth, lead) = (h.IsFullDepth ? 2 * e.MaxPoint.DistanceTo(e.MinPoint) : h.Depth, 1e-3 * h.Diameter);
                    if (!(depth > 0)) yield break;
                    var tool = new Solid3d();
                    tool.CreateFrustum(depth + lead, h.Diameter / 2, h.Diameter / 2, h.Diameter / 2);
                    tool.TransformBy(TG.Matrix3d.PlaneToWorld(new TG.Plane(c + n * ((lead - depth) / 2), n)));
                    yield return (true, tool);
                    break;
                case ArrayFeature a:
                    var moves = new List<TG.Matrix3d>();
                    bool Kept(int i, int j) => !a._suppressedElements.Any(x => x.Index1 == i && x.Index2 == j);
                    if (a is CircularPatternFeature cp && cp._frame is (TG.Point3d o, TG.Vector3d axis))
                    {
                        var step = Math.Abs(cp.Angle) >= 2 * Math.PI - 1e-9 ? cp.Angle / cp.Size : cp.Size > 1 ? cp.Angle / (cp.Size - 1) : 0;
                        for (int i = 1; i < cp.Size; i++) if (Kept(i, 0)) moves.Add(TG.Matrix3d.Rotation(i * step, axis, o));
                    }
                    else if (a is RectangularPatternFeature rp && rp._frame is TG.Vector3d[] d && d.Length > 0)
                        for (int i = 0; i < Math.Max(rp.SizeX, 1); i++) for (int j = 0; j < (d.Length > 1 ? Math.Max(rp.SizeY, 1) : 1); j++)
                            if ((i, j) != (0, 0) && Kept(i, j)) moves.Add(TG.Matrix3d.Displacement(d[0] * (i * rp.DistancesX) + (d.Length > 1 ? d[1] * (j * rp.DistancesY) : default)));
                    else if (a is MirrorFeature && a._frame is TG.Plane mirror) moves.Add(TG.Matrix3d.Mirroring(mirror));
                    foreach (var source in a._sources.Select(s => s.GetObject()).OfType<FeatureEntity>().Where(s => s._applied is not null))
                        foreach (var (cut, t) in Tools(source, body))
                            foreach (var m in moves) { var copy = (Solid3d)t.Clone(); copy.TransformBy(m); yield return (cut, copy); }
                    break;
            }
        }

        internal static void Apply(FeatureEntity f, Solid3d body)
        {
            if (f is AssocRotateFeature r)
            {
                var m = TG.Matrix3d.Rotation(r.Get(r._z, true), TG.Vector3d.ZAxis, TG.Point3d.Origin) * TG.Matrix3d.Rotation(r.Get(r._y, true), TG.Vector3d.YAxis, TG.Point3d.Origin)
                    * TG.Matrix3d.Rotation(r.Get(r._x, true), TG.Vector3d.XAxis, TG.Point3d.Origin);
                body.TransformBy(m); f._moved = m;
                return;
            }
            if (f is ThicknessFeature t && t._frame is TG.Plane[] open)
            {
                using var brep = new Teigha.BoundaryRepresentation.Brep(body);
                var faces = brep.Faces.Where(x => x.Surface is TG.Plane s && open.Any(o => s.Normal.DotProduct(o.Normal) > 1 - 1e-9 && Math.Abs((s.PointOnPlane - o.PointOnPlane).DotProduct(o.Normal)) <= 1e-6))
                    .Select(x => x.SubentityPath.SubentId).ToArray();
                var shelled = (Solid3d)body.Clone();
                var w = t.GetFaceThickness(McObjectId.Null);
                shelled.ShellBody(faces, t.Direction == FeatureDirection.Reverse ? w : -w);
                var removed = (Solid3d)body.Clone(); removed.BooleanOperation(BooleanOperationType.Subtract, (Solid3d)shelled.Clone());
                var added = (Solid3d)shelled.Clone(); added.BooleanOperation(BooleanOperationType.Subtract, (Solid3d)body.Clone());
                Change(f, body, removed, added);
                return;
            }
            foreach (var (cut, tool) in Tools(f, body).ToList())
            {
                var part = (Solid3d)(cut ? body : tool).Clone();
                part.BooleanOperation(cut ? BooleanOperationType.Intersection : BooleanOperationType.Subtract, (Solid3d)(cut ? tool : body).Clone());
                Change(f, body, cut ? part : null, cut ? null : part);
            }
        }

        static void Change(FeatureEntity f, Solid3d body, Solid3d? removed, Solid3d? added)
        {
            if (removed is { IsNull: false }) { f._removed.Add(removed); body.BooleanOperation(BooleanOperationType.Subtract, (Solid3d)removed.Clone()); }
            if (added is { IsNull: false }) { f._added.Add(added); body.BooleanOperation(BooleanOperationType.Join, (Solid3d)added.Clone()); }
        }

        internal static void Revert(FeatureEntity f, Solid3d body)
        {
            if (f._moved is { } m) body.TransformBy(m.Inverse());
            foreach (var a in f._added) body.BooleanOperation(BooleanOperationType.Subtract, (Solid3d)a.Clone());
            foreach (var r in f._removed) body.BooleanOperation(BooleanOperationType.Join, (Solid3d)r.Clone());
            f._moved = null; f._added = new(); f._removed = new();
        }
    }
}
