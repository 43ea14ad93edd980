// Stands in for nanoCAD's managed API (Multicad.Mc3D): nanoCAD is not on these machines.
// A part's rebuild makes its body's Solid3d again from its live history items in order, each from
// its current parameters and its sketch's current geometry, with the mesh booleans of the Solid3d
// stand-in: extrusions (blind, symmetric, to a face, through all) and revolutions add or cut, lofts
// pass through their sections in order, sweeps follow their path curves, holes cut cylinders,
// patterns and mirrors repeat their sources' tools, shells hollow the body and rotations turn it.
// Tapers, seats, threads, fillets and chamfers stay parameters. Each face of the part in the making
// has a name: the feature and tool face it came from; a boolean keeps the name of a face whose
// surface it keeps, so a face keeps its name (and gs marker, McTopology) while it exists.
using Multicad.Constants;
using Teigha.DatabaseServices;
using TG = Teigha.Geometry;

namespace Multicad.Mc3D
{
    internal sealed class PartBuild
    {
        static readonly Dictionary<McObjectId, PartBuild> Running = new();
        internal static PartBuild? Of(McObjectId body) => Running.GetValueOrDefault(body);

        readonly Mc3dSolid _body;
        Solid3d _solid = new();
        Dictionary<int, string> _names = new();
        List<(string Name, McTopology.Subent Face)> _faces = new();
        internal List<McTopology.Subent> Topology = new();
        readonly Dictionary<McObjectId, List<(bool Cut, Solid3d Tool)>> _tools = new();
        PartBuild(Mc3dSolid body) { _body = body; }

        /// <summary>Updates the body's items in order and applies each live feature; a feature that cannot be built is in error.</summary>
        internal static void Run(Mc3dSolid body)
        {
            var build = new PartBuild(body);
            Running[body.ID] = build;
            try
            {
                foreach (var item in body._contents.Select(id => id.GetObject()).OfType<HistoryItem>().ToList())
                {
                    item.UpdateCore();
                    if (item is not FeatureEntity f || f._suppressed || f._status != McItemStatus.Ok) continue;
                    try { build.Apply(f); }
                    catch (Teigha.Runtime.Exception) { f._status = McItemStatus.Error; }
                }
            }
            finally { Running.Remove(body.ID); }
            body._faceNames = build._names;
            body.Edit(s => { s.BooleanOperation(BooleanOperationType.Intersection, new Solid3d()); s.BooleanOperation(BooleanOperationType.Join, build._solid); });
        }

        void Apply(FeatureEntity f)
        {
            if (f is AssocRotateFeature r)
            {
                _solid.TransformBy(TG.Matrix3d.Rotation(r.Get(r._z, true), TG.Vector3d.ZAxis, TG.Point3d.Origin) * TG.Matrix3d.Rotation(r.Get(r._y, true), TG.Vector3d.YAxis, TG.Point3d.Origin)
                    * TG.Matrix3d.Rotation(r.Get(r._x, true), TG.Vector3d.XAxis, TG.Point3d.Origin));
                // A turn keeps the B-rep's faces and their ids, so each keeps its name.
                _faces = Faces(_solid).Select(x => (_names[(int)(x.Marker / 4)], x)).ToList();
                Topology = McTopology.Compute(_solid, _body.ID, _names);
                return;
            }
            if (f is ThicknessFeature t)
            {
                var open = (t._openFaces ?? []).Select(id => _names.FirstOrDefault(n => _body.Marker(n.Value, 1) == id.GsMarker).Key).ToArray();
                if (open.Contains(0)) throw Fail("An open face of the shell is gone.");
                var w = t.GetFaceThickness(McObjectId.Null);
                var before = _faces.ToList();
                _solid.ShellBody(open.Select(i => new SubentityId(SubentityType.Face, new IntPtr(i))).ToArray(), t.Direction == FeatureDirection.Reverse ? w : -w);
                Rename(f, before);
                return;
            }
            var tools = _tools[f.ID] = Tools(f).ToList();
            for (var i = 0; i < tools.Count; i++)
            {
                var candidates = _faces.Concat(Faces(tools[i].Tool).Select(x => ($"{f.ID.Key}:{i}.{x.Marker / 4}", x))).ToList();
                _solid.BooleanOperation(tools[i].Cut ? BooleanOperationType.Subtract : BooleanOperationType.Join, (Solid3d)tools[i].Tool.Clone());
                Rename(f, candidates);
            }
        }

        static Teigha.Runtime.Exception Fail(string message) => new(Teigha.Runtime.ErrorStatus.InvalidInput, message);
        static IEnumerable<McTopology.Subent> Faces(Solid3d s) => McTopology.Compute(s, McObjectId.Null, null).Where(x => x.Kind == 1);

        /// <summary>Names each face after the first candidate on its surface (a split face's later pieces get a count), else as the feature's own.</summary>
        void Rename(FeatureEntity f, List<(string Name, McTopology.Subent Face)> candidates)
        {
            var (seen, fresh, eps) = (new Dictionary<string, int>(), 0, 1e-6 * Size());
            (_names, _faces) = (new(), new());
            foreach (var face in Faces(_solid))
            {
                var name = candidates.FirstOrDefault(c => Same(c.Face, face, eps)).Name ?? $"{f.ID.Key}/{++fresh}";
                seen[name] = seen.GetValueOrDefault(name) + 1;
                _faces.Add((_names[(int)(face.Marker / 4)] = seen[name] == 1 ? name : $"{name}'{seen[name]}", face));
            }
            Topology = McTopology.Compute(_solid, _body.ID, _names);
        }
        static bool Same(McTopology.Subent a, McTopology.Subent b, double eps) => (a.Value, b.Value) switch
        {
            (Geometry.Plane3d p, Geometry.Plane3d q) => Math.Abs(Math.Abs(p.Normal.DotProduct(q.Normal)) - 1) <= 1e-9 && Math.Abs((q.Origin - p.Origin).DotProduct(p.Normal)) <= eps,
            (Geometry.Cylinder3d p, Geometry.Cylinder3d q) => Math.Abs(p.Radius - q.Radius) <= eps && p.Axis.CrossProduct(q.Axis).Length <= 1e-9 && (q.BasePnt - p.BasePnt).CrossProduct(p.Axis).Length <= eps,
            (null, null) => a.Mid.DistanceTo(b.Mid) <= eps,
            _ => false
        };
        double Size() => _solid.IsNull ? 1 : Math.Max(1, _solid.GeometricExtents.MinPoint.DistanceTo(_solid.GeometricExtents.MaxPoint));

        static TG.Point3d P(Geometry.Point3d p) => new(p.X, p.Y, p.Z);
        static TG.Vector3d V(Geometry.Vector3d v) => new(v.X, v.Y, v.Z);
        /// <summary>A straight edge, a work axis or a drawing line: a point and its direction.</summary>
        static (TG.Point3d, TG.Vector3d)? Line(McObjectId id) =>
            Service.GetFEVGeometry(id)?.LineSeg is { } l ? (P(l.StartPoint), P(l.EndPoint) - P(l.StartPoint))
            : id.GetObject() is WorkAxis a ? (P(a._position.StartPoint), P(a._position.EndPoint) - P(a._position.StartPoint))
            : id.Sub == 0 && id.Store?.Entity(id.Key) is Line line ? (line.StartPoint, line.EndPoint - line.StartPoint) : null;
        static TG.Plane? Plane(McObjectId id) => WorkPlane.PlaneOf(id) is { } p ? new(P(p.Origin), V(p.Normal)) : null;

        IEnumerable<(bool Cut, Solid3d Tool)> Tools(FeatureEntity f)
        {
            var cut = f.PartOperation == PartFeatureOperation.OperCut;
            switch (f)
            {
                case ExtrudeFeature e:
                    return Profile(e._profile, cut, (loop, o, n) =>
                    {
                        double d = e.Extent == ExtrudeParamExtType.ThroughAll ? 2 * (Size() + (_solid.IsNull ? 0 : o.DistanceTo(_solid.GeometricExtents.MinPoint))) : e.Distance, from = 0, to = d;
                        if (e.Extent == ExtrudeParamExtType.ToFace && Plane(e.TerminalFaceId) is { } face) (from, to) = ((face.PointOnPlane - o).DotProduct(face.Normal) / n.DotProduct(face.Normal)) is var t && t < 0 ? (t, 0.0) : (0.0, t);
                        else if (e.Direction == FeatureDirection.Reverse) (from, to) = (-d, 0);
                        else if (e.Direction == FeatureDirection.Symmetric) (from, to) = (-d / 2, d / 2);
                        var s = new Solid3d();
                        s.CreateExtrudedSolid(loop, n * (to - from), new SweepOptions());
                        s.TransformBy(TG.Matrix3d.Displacement(n * from));
                        return s;
                    });
                case RevolveFeature r when Line(r._axis.ID) is var (point, axis):
                    return Profile(r._profile, cut, (loop, _, _) =>
                    {
                        var s = new Solid3d();
                        s.CreateRevolvedSolid(loop, point, axis, r.Angle, r.Direction switch { FeatureDirection.Reverse => -r.Angle, FeatureDirection.Symmetric => -r.Angle / 2, _ => 0 }, new RevolveOptions());
                        return s;
                    });
                case LoftFeature l:
                    var loft = new Solid3d();
                    loft.CreateLoftedSolid(l._sections.Select(p => Loops(p).Loops.FirstOrDefault() ?? throw Fail("A loft section has no closed loop.")).ToArray(), [], null, new LoftOptionsBuilder { Closed = l.Closed }.ToLoftOptions());
                    return [(cut, loft)];
                case ExtrudeAlongPathFeature w:
                    return Profile(w.ProfileID, cut, (loop, _, _) =>
                    {
                        Solid3d? result = null;
                        foreach (var path in w._path.Select(p => p.ID.Sub == 0 ? p.ID.Store?.Entity(p.ID.Key) as Curve : Line(p.ID) is var (q, d) ? new Line(q, q + d) : null).OfType<Curve>())
                        {
                            var s = new Solid3d();
                            s.CreateSweptSolid(loop, path, new SweepOptions());
                            if (result is null) result = s; else result.BooleanOperation(BooleanOperationType.Join, s);
                        }
                        return result ?? throw Fail("A sweep needs a path curve.");
                    });
                case HoleFeature h when McTopology.Find(_body.ID, h.FaceId.GsMarker) is { Value: Geometry.Plane3d face } at && h.Diameter > 0:
                    var (n, lead) = (at.Out, 1e-3 * h.Diameter);
                    var c = HoleCenter(h, P(face.Origin), n);
                    var depth = h.IsFullDepth ? 2 * (Size() + c.DistanceTo(_solid.GeometricExtents.MinPoint)) : h.Depth;
                    var tool = new Solid3d();
                    tool.CreateFrustum(depth + lead, h.Diameter / 2, h.Diameter / 2, h.Diameter / 2);
                    tool.TransformBy(TG.Matrix3d.PlaneToWorld(new TG.Plane(c + n * ((lead - depth) / 2), n)));
                    return [(true, tool)];
                case ArrayFeature a:
                    return Copies(a);
            }
            return [];
        }

        /// <summary>The fixed point on the face's plane, or the point at Param1 from the first edge and Param2 from the second, on the side Sector names.</summary>
        static TG.Point3d HoleCenter(HoleFeature h, TG.Point3d origin, TG.Vector3d n)
        {
            var p = h.GetPlacement()!;
            if (p.DefType == IppDefinitionType.Dif_TwoEdges && Line(p._edges[0].ID) is var (q1, d1) && Line(p._edges[1].ID) is var (q2, d2))
            {
                var (s1, s2) = (q1 + n.CrossProduct(d1).GetNormal() * ((p.Sector & 1) == 0 ? p.Param1 : -p.Param1), q2 + n.CrossProduct(d2).GetNormal() * ((p.Sector & 2) == 0 ? p.Param2 : -p.Param2));
                var x = d1.CrossProduct(d2);
                return s1 + d1 * ((s2 - s1).CrossProduct(d2).DotProduct(x) / x.DotProduct(x));
            }
            var at = P(p._position);
            return at - n * (at - origin).DotProduct(n);
        }

        /// <summary>The sources' tools, moved to each kept element of a pattern, or mirrored.</summary>
        IEnumerable<(bool Cut, Solid3d Tool)> Copies(ArrayFeature a)
        {
            var moves = new List<TG.Matrix3d>();
            bool Kept(int i, int j) => !a._suppressedElements.Any(x => x.Index1 == i && x.Index2 == j);
            if (a is CircularPatternFeature cp && Line(cp._axis.ID) is var (o, axis))
            {
                var step = Math.Abs(cp.Angle) >= 2 * Math.PI - 1e-9 ? cp.Angle / cp.Size : cp.Size > 1 ? cp.Angle / (cp.Size - 1) : 0;
                for (int i = 1; i < cp.Size; i++) if (Kept(i, 0)) moves.Add(TG.Matrix3d.Rotation(i * step, axis, o));
            }
            else if (a is RectangularPatternFeature rp && rp._directions.Select(x => Line(x.ID)?.Item2.GetNormal() ?? TG.Vector3d.XAxis).ToArray() is { Length: > 0 } d)
            {
                for (int i = 0; i < Math.Max(rp.SizeX, 1); i++) for (int j = 0; j < (d.Length > 1 ? Math.Max(rp.SizeY, 1) : 1); j++)
                    if ((i, j) != (0, 0) && Kept(i, j)) moves.Add(TG.Matrix3d.Displacement(d[0] * (i * rp.DistancesX) + (d.Length > 1 ? d[1] * (j * rp.DistancesY) : default)));
            }
            else if (a is MirrorFeature m && Plane(m._plane) is { } mirror) moves.Add(TG.Matrix3d.Mirroring(mirror));
            foreach (var source in a._sources)
                foreach (var (cut, tool) in _tools.GetValueOrDefault(source) ?? [])
                    foreach (var move in moves) { var copy = (Solid3d)tool.Clone(); copy.TransformBy(move); yield return (cut, copy); }
        }

        /// <summary>The solid of a profile: each loop built alone (given the loop, the plane's origin and normal), a loop inside an odd number of larger ones cut away.</summary>
        static IEnumerable<(bool, Solid3d)> Profile(McObjectId profile, bool cut, Func<Polyline, TG.Point3d, TG.Vector3d, Solid3d> build)
        {
            var (loops, origin, normal) = Loops(profile);
            Solid3d? result = null;
            for (var i = 0; i < loops.Count; i++)
            {
                var s = build(loops[i], origin, normal);
                if (result is null) result = s;
                else result.BooleanOperation(loops.Take(i).Count(l => Inside(l, loops[i].StartPoint)) % 2 == 1 ? BooleanOperationType.Subtract : BooleanOperationType.Join, s);
            }
            if (result is null) throw Fail("The profile has no closed loop.");
            return [(cut, result)];
        }
        static bool Inside(Polyline loop, TG.Point3d p)
        {
            var q = Enumerable.Range(0, loop.NumberOfVertices).Select(loop.GetPoint3dAt).ToArray();
            var (u, v) = ((q[1] - q[0]).GetNormal(), loop.Normal.CrossProduct((q[1] - q[0]).GetNormal()));
            var inside = false;
            for (int i = 0, j = q.Length - 1; i < q.Length; j = i++)
            {
                var (a, b) = (q[i] - p, q[j] - p);
                if ((a.DotProduct(v) > 0) != (b.DotProduct(v) > 0) && 0 < a.DotProduct(u) + (b.DotProduct(u) - a.DotProduct(u)) * a.DotProduct(v) / (a.DotProduct(v) - b.DotProduct(v))) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// A profile's closed loops as polylines on its sketch's plane, largest first, with the plane's
        /// origin and normal: the loops of its regions, or every closed loop its sketch's curves make.
        /// </summary>
        internal static (List<Polyline> Loops, TG.Point3d Origin, TG.Vector3d Normal) Loops(McObjectId profile)
        {
            if (profile.GetObject() is not SketchProfile p || p._sketch.GetObject() is not PlanarSketch sketch) return ([], default, default);
            var plane = sketch._plane;
            var toWorld = TG.Matrix3d.AlignCoordinateSystem(TG.Point3d.Origin, TG.Vector3d.XAxis, TG.Vector3d.YAxis, TG.Vector3d.ZAxis, P(plane.Origin), V(plane.DirU), V(plane.DirV), V(plane.Normal));
            static TG.Point2d At(SketchItem c, double angle) => new(c.A.X + c.R * Math.Cos(angle), c.A.Y + c.R * Math.Sin(angle));
            static IEnumerable<(TG.Point2d A, TG.Point2d B, double Bulge)> Pieces(SketchItem c) =>
                c.Segments is { } segments ? segments.SelectMany(Pieces)
                : c.Kind == Geometry.EntityGeometryType.Line ? [(new(c.A.X, c.A.Y), new(c.B.X, c.B.Y), 0)]
                : Math.Abs(c.E - c.S) >= 2 * Math.PI - 1e-9 ? [(At(c, c.S), At(c, c.S + Math.PI), 1), (At(c, c.S + Math.PI), At(c, c.S), 1)]
                : [(At(c, c.S), At(c, c.E), Math.Tan((c.E - c.S) / 4))];
            var groups = p._regions.Count > 0 ? p._regions.Select(r => r.Select(sketch._items.GetValueOrDefault).OfType<SketchItem>()) : [sketch._items.Values];
            var loops = new List<Polyline>();
            foreach (var group in groups)
            {
                var free = group.SelectMany(Pieces).ToList();
                var tol = 1e-8 * Math.Max(1, free.Select(x => Math.Abs(x.A.X) + Math.Abs(x.A.Y)).DefaultIfEmpty().Max());
                bool Near(TG.Point2d a, TG.Point2d b) => a.GetDistanceTo(b) <= tol;
                while (free.Count > 0)
                {
                    var chain = new List<(TG.Point2d A, TG.Point2d B, double Bulge)> { free[0] };
                    free.RemoveAt(0);
                    while (!Near(chain[^1].B, chain[0].A) && free.FindIndex(x => Near(x.A, chain[^1].B) || Near(x.B, chain[^1].B)) is var i && i >= 0)
                    {
                        var x = free[i];
                        free.RemoveAt(i);
                        chain.Add(Near(x.A, chain[^1].B) ? x : (x.B, x.A, -x.Bulge));
                    }
                    if (!Near(chain[^1].B, chain[0].A)) continue;
                    var loop = new Polyline();
                    foreach (var piece in chain) loop.AddVertexAt(loop.NumberOfVertices, piece.A, piece.Bulge, 0, 0);
                    loop.Closed = true;
                    loop.TransformBy(toWorld);
                    loops.Add(loop);
                }
            }
            return (loops.OrderByDescending(l => l.Area).ToList(), P(plane.Origin), V(plane.Normal));
        }
    }
}
