// Stands in for nanoCAD's managed API (Multicad.Mc3D): nanoCAD is not on these machines.
// Drawing views project the edges of their source bodies from the projection plane onto the sheet
// placement plane at the model scale; sections keep their cut line and directions.
using Multicad.Constants;
using Multicad.Geometry;

namespace Multicad.Mc3D
{
    public class DrawingView : HistoryItem
    {
        public enum ViewDirectionType { kViewFront, Front = kViewFront, Top, Bottom, Left, Right, IsoTopLeft, IsoTopRight, IsoBottomLeft, IsoBottomRight }
        internal List<McObjectId> _sources = new();
        internal McObjectId _section, _root;
        internal bool _isSection;
        public ViewDirectionType DirectionType { get; set; }
        /// <summary>Where the view sits on the sheet.</summary>
        public Plane3d ViewPlane { get; set; } = new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        /// <summary>The model plane the view looks at: DirU right, DirV up, Normal towards the viewer.</summary>
        public Plane3d ProjPlane { get; set; } = new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public McObjectId SectionID { get => _section; set => _section = value; }
        public void SetIsSection(bool value) => _isSection = value;
        public bool IsBasedOnSection => _isSection && !_section.IsNull;
        public bool IsRootSectionView => IsBasedOnSection && ParentCore.IsNull;
        public bool IsSlice => false;
        public bool DependsOnSlice => false;
        public bool EnableAutoUpdate { get; set; } = true;
        public bool AlignOnParent { get; set; } = true;
        public bool ShowHiddenLines { get; set; }
        public bool ShowHatches { get; set; } = true;
        public bool ShowTangentEdges { get; set; }
        public McObjectId ParentViewID => ParentCore;
        public McObjectId RootViewID => _root.IsNull ? ID : _root;
        public List<McObjectId> ChildViews => Children.ToList();
        public List<McObjectId>? Attached2dBreaks => new();
        public List<McObjectId>? AttachedLocalCuts => new();
        public McObjectId OuterCutSketch => McObjectId.Null;
        public bool Set3dEntsIds(McObjectId[] ids, bool replace)
        {
            if (ids.Any(id => id.IsNull || id.Sub != 0)) return false;
            _sources = (replace ? ids : _sources.Concat(ids)).Distinct().ToList();
            return true;
        }
        public List<McObjectId>? GetTop3dEntitiesInView() => _sources.ToList();
        internal override IEnumerable<McObjectId> Inputs() => _sources.Append(ParentCore).Append(_section);

        /// <summary>A projected view of the same sources, rotated from this view's projection plane to the given direction.</summary>
        public DrawingView? CreateChildView(ViewDirectionType direction, Plane3d placement)
        {
            var (u, v, n) = (ProjPlane.DirU, ProjPlane.DirV, ProjPlane.Normal);
            Vector3d nn = direction switch
            {
                ViewDirectionType.Top => v, ViewDirectionType.Bottom => -v, ViewDirectionType.Left => -u, ViewDirectionType.Right => u,
                ViewDirectionType.IsoTopLeft => (v - u + n).GetNormal(), ViewDirectionType.IsoTopRight => (v + u + n).GetNormal(),
                ViewDirectionType.IsoBottomLeft => (n - u - v).GetNormal(), ViewDirectionType.IsoBottomRight => (n + u - v).GetNormal(), _ => n
            };
            var up = direction is ViewDirectionType.Top ? -n : direction is ViewDirectionType.Bottom ? n : (v - nn * v.DotProduct(nn)).GetNormal();
            var child = new DrawingView { DirectionType = direction, ViewPlane = placement, ProjPlane = new(ProjPlane.Origin, up.CrossProduct(nn), up), _sources = _sources.ToList(), ParentCore = ID, _root = RootViewID, DScale = DScale, Scale = Scale };
            Children.Add(child.ID);
            return child;
        }

        /// <summary>
        /// The source bodies' edges projected onto the sheet; arcs seen edge-on or obliquely become 16 segments.
        /// A section view shows only what lies beyond its section's cut plane (through the first vertex, facing the viewing direction).
        /// </summary>
        public List<EntityGeometry>? GetViewGeometry(bool supergeom, int flags = 0)
        {
            var (proj, place, k) = (ProjPlane, ViewPlane, DbEntity.DScale);
            Point3d Map(Point3d p) { var (x, y) = proj.ToPlane(p); return place.ToWorld(x * k, y * k); }
            var cut = IsBasedOnSection && _section.GetObject() is Section { Vertices.Length: >= 2 } s ? (s.Vertices[0], s.ViewingDirection) : ((Point3d, Vector3d)?)null;
            double Side(Point3d p) => cut is var (o, d) ? (p - o).DotProduct(d) : 1;
            var result = new List<EntityGeometry>();
            void Segment(Point3d a, Point3d b)
            {
                double sa = Side(a), sb = Side(b);
                if (sa < 0 && sb < 0) return;
                if (sa < 0) a = a + (b - a) * (sa / (sa - sb)); else if (sb < 0) b = a + (b - a) * (sa / (sa - sb));
                if (a.DistanceTo(b) > 1e-12) result.Add(new(new LineSeg3d(Map(a), Map(b))));
            }
            foreach (var source in _sources)
                foreach (var edge in McTopology.Of(source).Where(s => s.Kind == 2))
                {
                    var curve = edge.Geometry().AsCurve();
                    if (curve is LineSeg3d line) Segment(line.StartPoint, line.EndPoint);
                    else if (curve is CircArc3d arc && Math.Abs(arc.Normal.DotProduct(proj.Normal)) > 1 - 1e-9
                        && Enumerable.Range(0, 17).All(i => Side(arc.PointAt(arc.StartAng + (arc.EndAng - arc.StartAng) * i / 16)) >= 0))
                    {
                        var sign = arc.Normal.DotProduct(proj.Normal);
                        var r = place.DirU * proj.ToPlane(proj.Origin + arc.RefVector).U + place.DirV * proj.ToPlane(proj.Origin + arc.RefVector).V;
                        result.Add(new(sign > 0 ? new CircArc3d(Map(arc.Center), place.Normal, r, arc.Radius * k, arc.StartAng, arc.EndAng)
                            : new CircArc3d(Map(arc.Center), place.Normal, r, arc.Radius * k, -arc.EndAng, -arc.StartAng)));
                    }
                    else if (curve is CircArc3d split)
                        for (int i = 0; i < 16; i++)
                            Segment(split.PointAt(split.StartAng + (split.EndAng - split.StartAng) * i / 16), split.PointAt(split.StartAng + (split.EndAng - split.StartAng) * (i + 1) / 16));
                }
            return result;
        }
        internal override IEnumerable<Teigha.Geometry.Point3d> ExtentPoints() => (GetViewGeometry(true) ?? []).SelectMany(g => g.LineSeg is { } l ? new[] { l.StartPoint, l.EndPoint }
            : g.CircArc is { } a ? new[] { a.Center + (a.RefVector + a.Normal.CrossProduct(a.RefVector)) * a.Radius, a.Center - (a.RefVector + a.Normal.CrossProduct(a.RefVector)) * a.Radius } : [])
            .Select(p => new Teigha.Geometry.Point3d(p.X, p.Y, p.Z));
        internal override bool EraseCore()
        {
            if (!base.EraseCore()) return false;
            if (ParentCore.GetObject() is DrawingView parent) parent.Children.Remove(ID);
            return true;
        }
    }

    public class Section : McEntity
    {
        public enum StateType { kPlane }
        internal Point3d[] _vertices = [];
        internal List<McObjectId>? _sourceObjects;
        public string Name { get; set; } = "";
        public Point3d[] Vertices => _vertices.ToArray();
        /// <summary>The bodies the section processes; null when it processes every body.</summary>
        public List<McObjectId>? GetSourceObjects() => _sourceObjects?.ToList();
        public bool SetSourceObjects(List<McObjectId>? ids)
        {
            if (ids is not null && ids.Any(id => id.IsNull || id.Sub != 0)) return false;
            _sourceObjects = ids?.Distinct().ToList();
            return true;
        }
        public StateType State { get; set; }
        /// <summary>Ok once the section has a cut line.</summary>
        public McItemStatus Status => _vertices.Length >= 2 ? McItemStatus.Ok : McItemStatus.NeedUpdate;
        /// <summary>The stand-in never ties a section to a datum plane.</summary>
        public McObjectId AssociatedPlaneID => McObjectId.Null;
        public bool LiveSectionEnabled { get; set; }
        public Vector3d VerticalDirection { get; set; } = Vector3d.ZAxis;
        public Vector3d ViewingDirection { get; set; } = Vector3d.YAxis;
        /// <summary>Sets the cut line: at least two distinct points.</summary>
        public bool SetVertices(Point3d[] points)
        {
            if (points.Length < 2 || points.Any(p => !double.IsFinite(p.X + p.Y + p.Z)) || points.Zip(points.Skip(1)).Any(p => p.First.DistanceTo(p.Second) < 1e-9)) return false;
            _vertices = points.ToArray();
            return true;
        }
        internal override IEnumerable<Teigha.Geometry.Point3d> ExtentPoints() => _vertices.Select(p => new Teigha.Geometry.Point3d(p.X, p.Y, p.Z));
    }
}
