/*
 * Reads a planar sketch into the records the relation code works on, and checks requested
 * relations against them. Capture projects each sketch curve onto the plane's u, v as a Member,
 * one per polyline segment. It adds as construction any other object a live relation binds, and
 * hashes a client view of the ids into a binding token. Info turns a request into a native
 * ConstraintInfo through Find, Point and Ref, and ValidateInputs screens requests before anything
 * is written. PointRole and RequestedReferences compare existing relations with requested ones,
 * and ValidateSolved measures the geometry after a solve. Need is the shared guard that throws a
 * DomainException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Shared pieces of native sketch constraint work: the sketch's own manager, the constraint kinds by
/// name, and the sketch's inputs (its curves, in sketch u, v) that requested relations bind.
/// </summary>
internal static class NativeSketchMembers
{
    /// <summary>
    /// DoesNotReturnIf(false) lets nullable analysis treat the condition as true after the call, so
    /// owner and manager count as non-null after the check in Capture.
    /// </summary>
    internal static void Need([DoesNotReturnIf(false)] bool ok, string code, string message) { if (!ok) throw new DomainException(code, message); }

    /// <summary>
    /// The sketch network's manager, from the sketch's own document on the sketch plane; null when the
    /// sketch has no document, or when <paramref name="editing"/> asks for the sketch being edited and it is not.
    /// </summary>
    internal static Constraint2dManager? Manager(PlanarSketch sketch, bool editing) =>
        editing && !sketch.IsInEditMode ? null : sketch.DbEntity.Document?.Get2dConstraintsManager(Constraint2dNetType.eSketch, sketch.ID, sketch.Plane);

    /// <summary>
    /// Each native type appears once, so Type and Kind are inverses; Kind throws
    /// InvalidOperationException for a type not listed, and "length" is handled outside this table.
    /// </summary>
    static readonly (string Kind, ConstraintType Type)[] Kinds =
    [
        ("fix_point", ConstraintType.GeomFix), ("coincident", ConstraintType.GeomCoincident), ("concentric", ConstraintType.GeomConcentric),
        ("collinear", ConstraintType.GeomCollinear), ("parallel", ConstraintType.GeomParallel), ("perpendicular", ConstraintType.GeomPerpendicular),
        ("horizontal", ConstraintType.GeomHorizontal), ("vertical", ConstraintType.GeomVertical), ("tangent", ConstraintType.GeomTangent),
        ("smooth", ConstraintType.GeomSmooth), ("symmetric", ConstraintType.GeomSymmetric), ("equal", ConstraintType.GeomEqual),
        ("distance", ConstraintType.DimLinear), ("horizontal_distance", ConstraintType.DimHorizontal), ("vertical_distance", ConstraintType.DimVertical),
        ("angle", ConstraintType.DimAngular), ("radius", ConstraintType.DimRadial), ("diameter", ConstraintType.DimDiametric)
    ];

    /// <summary>The native type of a requested constraint kind.</summary>
    internal static ConstraintType Type(string kind) => Kinds.FirstOrDefault(k => k.Kind == kind) is { Kind: not null } hit ? hit.Type
        : throw new DomainException("INVALID_ARGUMENT", $"Unsupported sketch constraint kind '{kind}'.");

    /// <summary>The request kind naming a native type.</summary>
    internal static string Kind(ConstraintType type) => Kinds.First(k => k.Type == type).Kind;

    internal static bool IsPoint(FEVGeometry geometry) => geometry.GeometryType == FEVGeometryType.eFEVPoint;

    /// <summary>A line Start→End, an arc (or circle) about Center, or a point, in the sketch plane's u, v.</summary>
    internal sealed record Shape(string Kind, Point2? Start, Point2? End, Point2? Center, double Radius);
    /// <summary>An input curve of a sketch, or one segment of a polyline (Segment).</summary>
    internal sealed record Member(McObjectId Id, McObjectId ObjectId, int? Segment, Shape Curve, string NativeType, bool Owned, bool ReferenceOnly);
    /// <summary>
    /// The inputs of a sketch: its curves, the other objects its relations bind (construction), what a
    /// client sees of them (Stored, with binding_token) and Token, a hash of the member and relation ids.
    /// </summary>
    internal sealed record Snapshot(Member[] Members, Member[] Construction, JsonElement Stored, string Token, Plane3d Plane);
    /// <summary>
    /// Carries a requested binding to the native relation; Ref always sets SubentId to null and
    /// uses -1 for a member without a segment.
    /// </summary>
    sealed record Reference(McObjectId ObjectId, int PolylineSegmentIndex, Point3d PointRefOnObject, McObjectId SubentId) : IConstraintObjectInfo;

    /// <summary>
    /// Ids are compared and stored by their string form throughout, including in the JSON the
    /// client sees.
    /// </summary>
    static string Key(McObjectId id) => id.ToString();

    internal static Snapshot Capture(PlanarSketch sketch, DocumentState state, Transaction tx, Action cancel, Constraint2dManager? manager, List<McObjectId> keys)
    {
        var owner = sketch.DbEntity.Document;
        Need(owner is not null && manager is not null, "CONSTRAINT_SCOPE_MISMATCH", "The sketch has no owner document or constraint manager.");
        // The required edit state is the sketch's current one, so the check passes both inside and
        // outside the editor as long as the manager names this sketch and owner.
        RequireManagerScope(manager, sketch, owner, sketch.IsInEditMode);
        var plane = sketch.Plane;
        // Projects a WCS point onto the plane by dotting its offset from the origin with DirU and
        // DirV. With origin (10,0,0), DirU along x and DirV along y, the point (12,3,5) becomes
        // (2,3); the normal component is dropped.
        Point2 P(Point3d p) { var d = p - plane.Origin; return new(d.DotProduct(plane.DirU), d.DotProduct(plane.DirV)); }
        // An arc whose sweep is within 1e-12 of a full turn becomes a circle but keeps its start
        // and end points. Any other curve becomes "other" with no points, which no role and few
        // kinds accept.
        Shape Of(Curve3d? curve) => curve switch
        {
            LineSeg3d l => new("line", P(l.StartPoint), P(l.EndPoint), null, 0),
            CircArc3d a => new(Math.Abs(a.EndAng - a.StartAng) >= 2 * Math.PI - 1e-12 ? "circle" : "arc", P(a.StartPoint), P(a.EndPoint), P(a.Center), a.Radius),
            _ => new("other", null, null, null, 0)
        };
        var members = new List<Member>();
        foreach (var (id, geometry) in sketch.GetAllItemsGeometry())
        {
            cancel();
            var type = "k" + geometry.GeometryType;
            // Each polyline segment becomes its own member and always counts as owned; a segment
            // that is neither a line nor an arc gives Of(null), which yields "other".
            if (geometry.Polyline?.Segments is { } segments)
                for (var i = 0; i < segments.Count; i++)
                    members.Add(new(id, id, i, Of(segments.GetLineSegAt((uint)i) as Curve3d ?? segments.GetArcSegAt((uint)i)), type, true, false));
            else members.Add(new(id, id, null, Of(geometry.LineSeg as Curve3d ?? geometry.CircArc), type, sketch.ContainsObject(id), false));
        }
        // Construction holds the objects that live relations bind but that are not members, each
        // once, as points; Owned and ReferenceOnly are always opposite. An unreadable relation
        // aborts the whole capture.
        var construction = keys.Select(k => { cancel(); return manager.GetConstraintInfo(k) ?? throw new DomainException("CONSTRAINTS_UNAVAILABLE", "A native relation became unreadable."); })
            .SelectMany(i => new[] { i.FirstObject, i.SecondObject, i.ThirdObject }).OfType<IConstraintObjectInfo>().Select(r => r.ObjectId)
            .Where(id => !id.IsNull && members.All(m => m.ObjectId != id)).Distinct()
            .Select(id => new Member(id, id, null, new("point", null, null, null, 0), "kPoint", sketch.ContainsObject(id), !sketch.ContainsObject(id))).ToArray();
        // The stored view holds ids, kinds, edit mode and relation ids but no coordinates. The
        // token therefore changes when members, relations or the edit state change, but not when a
        // curve only moves.
        var stored = JsonSerializer.SerializeToNode(new
        {
            sketch_id = Key(sketch.ID), document_id = state.Id, owner_document_id = Key(owner.ID), member_context_document_id = Key(manager.DocumentId),
            edit_mode = sketch.IsInEditMode,
            members = members.Select(m => new { member_id = Key(m.Id), object_id = Key(m.ObjectId), segment_index = m.Segment, kind = m.Curve.Kind, native_type = m.NativeType, m.Owned, m.ReferenceOnly }),
            construction_ids = construction.Select(m => Key(m.Id)), relation_ids = keys.Select(Key)
        }, Wire.Json)!.AsObject();
        // The hash is taken before binding_token is added, so it covers every other field;
        // Convert.ToHexString gives 64 uppercase hex digits.
        var token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(stored, Wire.Json)));
        stored["binding_token"] = token;
        return new([.. members], construction, JsonSerializer.SerializeToElement(stored), token, plane);
    }

    /// <summary>The manager must name this sketch in its owner document, in the sketch network, and the sketch be in or out of its editor as asked.</summary>
    internal static void RequireManagerScope(Constraint2dManager? manager, PlanarSketch sketch, McDocument? owner, bool editing) =>
        Need(manager is not null && owner is not null && manager.PlanarSketchId == sketch.ID && manager.DocumentId == owner.ID &&
            manager.ConstraintsNetworkType == Constraint2dNetType.eSketch && sketch.IsInEditMode == editing,
            "CONSTRAINT_SCOPE_MISMATCH", "The constraint manager does not name the exact sketch, owner and edit state.");

    /// <summary>The editor still edits this sketch on the sheet it was entered from, through this manager.</summary>
    internal static void RequireEditBatchContext(Constraint2dManager manager, PlanarSketch editor, McDocument sheet) =>
        Need(editor.IsInEditMode && Service.GetActiveEditSketchID() == editor.ID && McDocumentsManager.GetActiveSheet()?.ID == sheet.ID && manager.PlanarSketchId == editor.ID,
            "CONSTRAINT_SCOPE_MISMATCH", "The sketch editor context changed during the relation batch.");

    /// <summary>The member a request names by element id (and polyline segment index).</summary>
    static Member Find(Snapshot inputs, string? id, int? segment, string code = "INVALID_ARGUMENT") =>
        inputs.Members.SingleOrDefault(m => Key(m.Id).Equals(id, StringComparison.OrdinalIgnoreCase) && m.Segment == segment)
        ?? throw new DomainException(code, $"'{id}' is not an input curve of the sketch" + (segment is null ? "." : $" with segment {segment}."));

    /// <summary>A role's point on a member: start and end of lines and arcs, center of arcs and circles; null for another role.</summary>
    static Point2? Point(Member member, string role) => (role, member.Curve.Kind) switch
    {
        ("start", "line" or "arc") => member.Curve.Start, ("end", "line" or "arc") => member.Curve.End,
        ("center", "arc" or "circle") => member.Curve.Center, _ => null
    };

    static Reference Ref(Snapshot inputs, Member member, string? role)
    {
        // Without a role, or with a role the curve kind lacks, there is no point.
        var p = role is null ? null : Point(member, role);
        var (o, u, v) = (inputs.Plane.Origin, inputs.Plane.DirU, inputs.Plane.DirV);
        // A missing point is encoded as NaN coordinates, which PointRole reads as no pick.
        return new(member.ObjectId, member.Segment ?? -1, p is null ? new(double.NaN, double.NaN, double.NaN) : o + u * p.X + v * p.Y, McObjectId.Null);
    }

    /// <summary>The native relation a spec asks for; "length" is a distance from a line's start to its end.</summary>
    internal static ConstraintInfo Info(SketchConstraintSpec spec, Snapshot inputs)
    {
        // "length" is not a native kind: it becomes a linear dimension from the first line's start
        // to its end, and any second member is not used.
        var length = spec.Kind == "length";
        var first = Find(inputs, spec.First, spec.FirstSegmentIndex);
        var info = new ConstraintInfo { Type = length ? ConstraintType.DimLinear : Type(spec.Kind), FirstObject = Ref(inputs, first, length ? "start" : spec.FirstPoint) };
        if (length) info.SecondObject = Ref(inputs, first, "end");
        else if (spec.Second is not null) info.SecondObject = Ref(inputs, Find(inputs, spec.Second, spec.SecondSegmentIndex), spec.SecondPoint);
        // A third reference, the symmetry axis, never carries a segment or a point.
        if (spec.Third is not null) info.ThirdObject = Ref(inputs, Find(inputs, spec.Third, null), null);
        // Whether a value is set follows the native type; a dimension without a value gets NaN.
        if (info.IsDimensional) info.Param = spec.Value ?? double.NaN;
        return info;
    }

    /// <summary>The role (start, end, center) whose point a reference picks exactly on the member; null for no pick or no unique role.</summary>
    internal static string? PointRole(Snapshot inputs, Member member, IConstraintObjectInfo reference)
    {
        var p = reference.PointRefOnObject;
        // A NaN or infinite pick, as Ref writes for no role, means no role.
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) return null;
        var d = p - inputs.Plane.Origin;
        var (u, v) = (d.DotProduct(inputs.Plane.DirU), d.DotProduct(inputs.Plane.DirV));
        // Matches in plane u, v with a Manhattan tolerance of 1e-9 times max(1, |u|+|v|); at
        // u=100, v=50 the tolerance is 1.5e-7. A curve whose start and end coincide yields two
        // hits, and so no role.
        var hits = new[] { "start", "end", "center" }.Where(role => Point(member, role) is { } q && Math.Abs(q.X - u) + Math.Abs(q.Y - v) <= 1e-9 * Math.Max(1, Math.Abs(u) + Math.Abs(v))).ToArray();
        return hits.Length == 1 ? hits[0] : null;
    }

    /// <summary>True when an existing relation has the requested type and binds the same objects, segments and (with points) point roles, in order.</summary>
    internal static bool RequestedReferences(ConstraintInfo existing, ConstraintInfo requested, SketchConstraintSpec spec, Snapshot inputs, bool points)
    {
        // The member is found by object and segment; a reference to no member has a null role, so
        // two such references compare equal on role.
        string? Role(IConstraintObjectInfo r) => inputs.Members.FirstOrDefault(m => m.ObjectId == r.ObjectId && (m.Segment ?? -1) == r.PolylineSegmentIndex) is { } m ? PointRole(inputs, m, r) : null;
        bool Same(IConstraintObjectInfo? a, IConstraintObjectInfo? b) => a is null ? b is null :
            b is not null && a.ObjectId == b.ObjectId && a.PolylineSegmentIndex == b.PolylineSegmentIndex && (!points || Role(a) == Role(b));
        // The comparison keeps order: a relation with its first and second references swapped does
        // not count as the same.
        return existing.Type == requested.Type && Same(existing.FirstObject, requested.FirstObject) && Same(existing.SecondObject, requested.SecondObject) && Same(existing.ThirdObject, requested.ThirdObject);
    }

    /// <summary>Refuses a relation whose kind, members, point roles or value do not fit together before anything is written.</summary>
    internal static void ValidateInputs(SketchConstraintSpec[] specs, Snapshot inputs)
    {
        // Every member must be owned, so one curve item the sketch does not contain refuses the
        // whole batch.
        Need(specs is { Length: > 0 and <= 64 }, "INVALID_ARGUMENT", "Give 1 to 64 relations.");
        Need(inputs.Members.All(m => m.Owned), "OUT_OF_SCOPE", "Every input of the sketch must be its own curve.");
        for (var index = 0; index < specs.Length; index++)
        {
            var spec = specs[index];
            // The "length" test comes first, because Type throws for it. Otherwise a kind counts
            // as a dimension when its native type is at or above DimLinear in the enum; an unknown
            // kind throws INVALID_ARGUMENT here.
            var dimensional = spec.Kind == "length" || Type(spec.Kind) >= ConstraintType.DimLinear;
            var first = Find(inputs, spec.First, spec.FirstSegmentIndex);
            var second = spec.Second is null ? null : Find(inputs, spec.Second, spec.SecondSegmentIndex);
            var third = spec.Third is null ? null : Find(inputs, spec.Third, null);
            bool Line(Member? m) => m?.Curve.Kind == "line";
            bool Round(Member? m) => m?.Curve.Kind is "arc" or "circle";
            var (p1, p2, plain) = (spec.FirstPoint is not null, spec.SecondPoint is not null, spec.FirstPoint is null && spec.SecondPoint is null);
            // Horizontal or vertical with one member needs a plain line; with two members both
            // need point roles. The default arm covers coincident, distance, horizontal_distance
            // and vertical_distance, which need two members with both roles. Symmetric needs a
            // line as its third member and roles on both members or on neither.
            var fits = spec.Kind switch
            {
                "length" => Line(first) && second is null && plain,
                "horizontal" or "vertical" => second is null ? Line(first) && plain : p1 && p2,
                "parallel" or "perpendicular" or "collinear" or "angle" => Line(first) && Line(second) && plain,
                "concentric" => Round(first) && Round(second) && plain,
                "radius" or "diameter" => Round(first) && second is null && plain,
                "equal" => (Line(first) && Line(second) || Round(first) && Round(second)) && plain,
                "tangent" or "smooth" => second is not null && (Round(first) || Round(second)) && plain,
                "fix_point" => second is null && p1 && !p2,
                "symmetric" => second is not null && Line(third) && p1 == p2,
                _ => second is not null && p1 && p2
            };
            // Only symmetric may name a third member, and each role must exist on its curve kind,
            // so "center" on a line fails. The same member twice is allowed only with different
            // roles, which accepts coincident start and end of one line but refuses equal on one
            // line.
            Need(fits && (third is null || spec.Kind == "symmetric") && (spec.FirstPoint is null || Point(first, spec.FirstPoint) is not null) &&
                (spec.SecondPoint is null || second is not null && Point(second, spec.SecondPoint) is not null) &&
                (second is null || first != second || spec.FirstPoint != spec.SecondPoint),
                "INVALID_ARGUMENT", $"Relation {index} ({spec.Kind}) does not fit its members and point roles.");
            // An angle of 1.57 passes, while 3.2 fails because it is not below pi; a geometric
            // relation with any value fails.
            Need(dimensional ? spec.Value is double v && double.IsFinite(v) && v > 0 && (spec.Kind != "angle" || v < Math.PI) : spec.Value is null,
                "INVALID_ARGUMENT", $"Relation {index}: a dimension needs a positive value in millimetres (an angle in radians below pi); a geometric relation none.");
        }
    }

    /// <summary>
    /// Checks each relation on the current geometry: a dimension measures its value, a geometric
    /// relation holds. DRAWING_RELATION_MISMATCH names the first that does not; CONSTRAINT_SOLVE_FAILED
    /// a member that is gone.
    /// </summary>
    internal static void ValidateSolved(SketchConstraintSpec[] specs, Snapshot inputs)
    {
        // The scale is the largest |x|+|y| over all member points, and at least 1: points (30,-40)
        // and (5,5) give 70. Direction residuals, which have no unit, are multiplied by it so they
        // compare as lengths.
        var scale = Math.Max(1, inputs.Members.SelectMany(m => new[] { m.Curve.Start, m.Curve.End, m.Curve.Center }).OfType<Point2>().Select(p => Math.Abs(p.X) + Math.Abs(p.Y)).DefaultIfEmpty(0).Max());
        foreach (var spec in specs)
        {
            // A member missing after the solve is reported as CONSTRAINT_SOLVE_FAILED rather than
            // as an argument error.
            Member Get(string? id, int? segment) => Find(inputs, id, segment, "CONSTRAINT_SOLVE_FAILED");
            var a = Get(spec.First, spec.FirstSegmentIndex);
            var b = spec.Second is null ? null : Get(spec.Second, spec.SecondSegmentIndex);
            var c = spec.Third is null ? null : Get(spec.Third, null);
            // With no role, a circle uses its center and any other curve its start; a role the
            // curve lacks gives NaN, which fails the final check.
            Point2 At(Member m, string? role) => Point(m, role ?? (m.Curve.Kind == "circle" ? "center" : "start")) ?? new(double.NaN, double.NaN);
            static (double X, double Y) Sub(Point2 p, Point2 q) => (p.X - q.X, p.Y - q.Y);
            static double Len((double X, double Y) d) => Math.Sqrt(d.X * d.X + d.Y * d.Y);
            // A zero-length line divides by zero, so its direction and every residual built on it
            // become NaN.
            static (double X, double Y) Dir(Member m) { var d = Sub(m.Curve.End!, m.Curve.Start!); var l = Len(d); return (d.X / l, d.Y / l); }
            static double Cross((double X, double Y) d, (double X, double Y) e) => d.X * e.Y - d.Y * e.X;
            static double Dot((double X, double Y) d, (double X, double Y) e) => d.X * e.X + d.Y * e.Y;
            // Perpendicular distance from p to the infinite line through the member's start.
            double Off(Member line, Point2 p) => Math.Abs(Cross(Dir(line), Sub(p, line.Curve.Start!)));
            var (p1, p2) = (At(a, spec.FirstPoint), b is null ? null : At(b, spec.SecondPoint));
            double? actual = spec.Kind switch
            {
                "length" => Len(Sub(a.Curve.End!, a.Curve.Start!)),
                "distance" => Len(Sub(p2!, p1)),
                "horizontal_distance" => Math.Abs(p2!.X - p1.X),
                "vertical_distance" => Math.Abs(p2!.Y - p1.Y),
                "angle" => Math.Acos(Math.Clamp(Dot(Dir(a), Dir(b!)), -1, 1)),
                "radius" => a.Curve.Radius,
                "diameter" => 2 * a.Curve.Radius,
                _ => null
            };
            // Kinds not measured here, such as fix_point, get a residual of 0 and always pass.
            var residual = actual is double value ? Math.Abs(value - (spec.Value ?? double.NaN)) : spec.Kind switch
            {
                "horizontal" => b is null ? Math.Abs(Dir(a).Y) * scale : Math.Abs(p2!.Y - p1.Y),
                "vertical" => b is null ? Math.Abs(Dir(a).X) * scale : Math.Abs(p2!.X - p1.X),
                "parallel" => Math.Abs(Cross(Dir(a), Dir(b!))) * scale,
                "perpendicular" => Math.Abs(Dot(Dir(a), Dir(b!))) * scale,
                "collinear" => Math.Abs(Cross(Dir(a), Dir(b!))) * scale + Off(a, b!.Curve.Start!),
                "coincident" => Len(Sub(p2!, p1)),
                "concentric" => Len(Sub(b!.Curve.Center!, a.Curve.Center!)),
                "equal" => a.Curve.Kind == "line" ? Math.Abs(Len(Sub(a.Curve.End!, a.Curve.Start!)) - Len(Sub(b!.Curve.End!, b.Curve.Start!))) : Math.Abs(a.Curve.Radius - b!.Curve.Radius),
                "tangent" or "smooth" when a.Curve.Kind == "line" || b!.Curve.Kind == "line" =>
                    a.Curve.Kind == "line" ? Math.Abs(Off(a, b!.Curve.Center!) - b.Curve.Radius) : Math.Abs(Off(b!, a.Curve.Center!) - a.Curve.Radius),
                "tangent" or "smooth" => Len(Sub(b.Curve.Center!, a.Curve.Center!)) is var d ? Math.Min(Math.Abs(d - a.Curve.Radius - b.Curve.Radius), Math.Abs(d - Math.Abs(a.Curve.Radius - b.Curve.Radius))) : 0,
                "symmetric" => Off(c!, new((p1.X + p2!.X) / 2, (p1.Y + p2.Y) / 2)) + Math.Abs(Dot(Dir(c!), Sub(p2, p1))),
                _ => 0
            };
            // The test is negated so that a NaN residual fails. With scale 70 and value 10 the
            // tolerance is 7e-5.
            if (!(residual <= 1e-6 * Math.Max(scale, spec.Value ?? 0)))
                throw new DomainException("DRAWING_RELATION_MISMATCH", $"The solved sketch does not satisfy the {spec.Kind} relation on {spec.First}.", false,
                    new { spec.Kind, spec.First, spec.Second, requested = spec.Value, actual, residual = double.IsFinite(residual) ? residual : (double?)null });
        }
    }
}
