// Stands in for nanoCAD's managed API (Multicad.Mc3D): nanoCAD is not on these machines.
// History items of a body: each keeps its parameters and the ids of its inputs.
using MapiBaseTypes;
using Multicad.DatabaseServices;
using Multicad.Geometry;

namespace Multicad.Mc3D
{
    /// <summary>
    /// Models the history items of a body as in-memory objects that hold their numeric parameters
    /// as ids of document variables, read and written through the inherited Get and Set, and their
    /// references as ids or McGeomParam values. Set methods such as SetProfileID, SetPath and
    /// SetPlacement check their input and return false when it does not fit; several also mark the
    /// item NeedUpdate without rebuilding anything. Getters of lists and McGeomParam values return
    /// copies. Inputs lists the ids each item is built from. The three global planes are made on
    /// the first GetGCSElement call, in enum order.
    /// </summary>
    public enum ExtrudeParamExtType { Blind, ThroughAll, ToFace, Thin }
    public enum FeatureDirection { Forward, Reverse, Symmetric }
    public enum LoftType { Sections, loftRegular = Sections, Guide, Path }
    public enum LoftCondition { None }
    public enum SweepProfileOrientation { spoNormToPath, spoStartPlane }
    public enum HoleFeatureType { hfSimple }
    public enum HoleSeatType { Flat, Counterbore, Countersink }
    public enum IppDefinitionType { Dif_FixedPos, Dif_TwoEdges }
    public enum WPLDefinitionType { eDefGlobal, eDefParameterized }
    public enum GCSElementType { GtXY, GtYZ, GtZX }
    public enum SmExtrusionType { Distance }

    public class SketchProfile : HistoryItem
    {
        internal McObjectId _sketch;
        public McObjectId ParentSketchID => _sketch;
        internal List<List<McObjectId>> _regions = new();
        /// <summary>The loops of sketch elements the profile takes; none means every closed loop of its sketch.</summary>
        public List<List<McObjectId>> GetRegions() => _regions.Select(r => r.ToList()).ToList();
        public bool SetRegions(List<List<McObjectId>> loops)
        {
            if (_sketch.GetObject() is not PlanarSketch s || loops.Any(l => l.Count == 0 || !l.All(s.ContainsObject))) return false;
            (_regions, _status) = (loops.Select(l => l.ToList()).ToList(), Constants.McItemStatus.NeedUpdate);
            return true;
        }
        /// <summary>The feature built from this profile, if any.</summary>
        public McObjectId Dependent3dFeatureID => GetDependent().FirstOrDefault(d => d.GetObject() is FeatureEntity);
        internal override IEnumerable<McObjectId> Inputs() => [_sketch];
    }

    public class ProjectionSketchEnt : HistoryItem
    {
        internal McObjectId _source, _hostSketch, _planar;
        public McObjectId SrcObjectID => _source;
        public McObjectId HostSketchID => _hostSketch;
        public McObjectId PlanarObjectID => _planar;
        internal override IEnumerable<McObjectId> Inputs() => [_source, _planar];
    }

    public class ExtrudeFeature : FeatureEntity
    {
        internal McObjectId _profile, _distance, _taper, _distance2, _taper2;
        public McObjectId ProfileID => _profile;
        /// <summary>Builds the extrusion from another profile of its body.</summary>
        public bool SetProfileID(McObjectId profile)
        {
            if (profile.GetObject() is not SketchProfile p || p.HostSolidID != HostSolidID) return false;
            (_profile, _status) = (profile, Constants.McItemStatus.NeedUpdate);
            return true;
        }
        public ExtrudeParamExtType Extent { get; set; }
        public ExtrudeParamExtType Extent2 { get; set; }
        public FeatureDirection Direction { get; set; }
        public double Distance => Get(_distance);
        public double Angle => Get(_taper, true);
        public double Distance2 => Get(_distance2);
        public double Angle2 => Get(_taper2, true);
        public McObjectId DistanceParamVarID => _distance;
        public McObjectId TaperAngleParamVarID => _taper;
        public McObjectId Distance2ParamVarID => _distance2;
        public McObjectId TaperAngle2ParamVarID => _taper2;
        /// <summary>The face a to-face extent ends on.</summary>
        public McObjectId TerminalFaceId { get; set; }
        internal override IEnumerable<McObjectId> Inputs() => [_profile];
    }

    public class RevolveFeature : FeatureEntity
    {
        internal McObjectId _profile, _angle, _angle2;
        internal McGeomParam _axis = new();
        public McObjectId ProfileID => _profile;
        public McGeomParam Axis => (McGeomParam)_axis.Clone();
        public bool IsFull { get; set; }
        public ExtrudeParamExtType Extent { get; set; }
        public ExtrudeParamExtType Extent2 { get; set; }
        public FeatureDirection Direction { get; set; }
        public double Angle => IsFull ? 2 * Math.PI : Get(_angle, true);
        public double Angle2 => Get(_angle2, true);
        public McObjectId RotationAngleParamVarID => _angle;
        public McObjectId RotationAngle2ParamVarID => _angle2;
        /// <summary>The face a to-face extent ends on.</summary>
        public McObjectId TerminalFaceId { get; set; }
        internal override IEnumerable<McObjectId> Inputs() => [_profile, _axis.ID];
    }

    public class LoftFeature : FeatureEntity
    {
        internal List<McObjectId> _sections = new();
        internal List<List<McGeomParam>> _rails = new();
        internal McGeomParam? _path;
        /// <summary>The first section.</summary>
        public McObjectId ProfileID { get => _sections.FirstOrDefault(); set { if (_sections.Count == 0) _sections.Add(value); else _sections[0] = value; } }
        public int SectionsCount => _sections.Count;
        public SketchProfile? GetSection(int index) => index >= 0 && index < _sections.Count ? _sections[index].GetObject() as SketchProfile : null;
        public bool SetSection(int index, McObjectId profile) { if (index < 0 || index >= _sections.Count || profile.GetObject() is not SketchProfile) return false; _sections[index] = profile; return true; }
        public bool AddSection(McObjectId profile) { if (profile.GetObject() is not SketchProfile) return false; _sections.Add(profile); return true; }
        public bool RemoveSection(int index) { if (index < 1 || index >= _sections.Count) return false; _sections.RemoveAt(index); return true; }
        public LoftType LoftType { get; set; }
        public bool Closed { get; set; }
        public LoftCondition FirstSectionCondition { get; set; }
        public LoftCondition LastSectionCondition { get; set; }
        public McGeomParam? Path { get => (McGeomParam?)_path?.Clone(); set => _path = (McGeomParam?)value?.Clone(); }
        public int GuideRailsCount => _rails.Count;
        public bool AddGuideRailsParams(List<McGeomParam> rail)
        {
            if (rail.Count == 0 || rail.Any(p => p is null || p.IsNull)) return false;
            _rails.Add(rail.Select(p => (McGeomParam)p.Clone()).ToList());
            return true;
        }
        public List<McGeomParam>? GetGuideRailsParams(int index) => index >= 0 && index < _rails.Count ? _rails[index].Select(p => (McGeomParam)p.Clone()).ToList() : null;
        internal override IEnumerable<McObjectId> Inputs() => _sections.Concat(_rails.SelectMany(r => r.Select(p => p.ID))).Append(_path?.ID ?? McObjectId.Null);
    }

    public class ExtrudeAlongPathFeature : FeatureEntity
    {
        internal List<McGeomParam> _path = new();
        internal McObjectId _taper;
        public McObjectId ProfileID { get; set; }
        public SweepProfileOrientation ProfileOrientation { get; set; }
        public double Angle { get => Get(_taper, true); set => Set(_taper, value, true); }
        public McObjectId TaperAngleParamVarID => _taper;
        public List<McGeomParam> GetPath() => _path.Select(p => (McGeomParam)p.Clone()).ToList();
        public bool SetPath(List<McGeomParam> path)
        {
            if (path.Count == 0 || path.Any(p => p is null || p.IsNull)) return false;
            _path = path.Select(p => (McGeomParam)p.Clone()).ToList();
            return true;
        }
        internal override IEnumerable<McObjectId> Inputs() => _path.Select(p => p.ID).Prepend(ProfileID);
    }

    /// <summary>Where a hole sits: a fixed point on its face, or offsets from two edges of it.</summary>
    public class IppDefinition : ICloneable
    {
        IppDefinition(IppDefinitionType type) { DefType = type; }
        internal Point3d _position = Point3d.NaN;
        internal McGeomParam[] _edges = [];
        public static IppDefinition Create(IppDefinitionType type) => new(type);
        public IppDefinitionType DefType { get; }
        public McObjectId TargetPlaneId { get; set; }
        public double Param1 { get; set; }
        public double Param2 { get; set; }
        public int Sector { get; set; }
        public hresult SetFixedPosition(Point3d point)
        {
            if (DefType != IppDefinitionType.Dif_FixedPos || !double.IsFinite(point.X + point.Y + point.Z)) return hresult.e_InvalidArg;
            _position = point;
            return hresult.s_Ok;
        }
        public void SetAssocParams(McGeomParam first, McGeomParam second) => _edges = [(McGeomParam)first.Clone(), (McGeomParam)second.Clone()];
        public object Clone() { var c = (IppDefinition)MemberwiseClone(); c._edges = _edges.Select(e => (McGeomParam)e.Clone()).ToArray(); return c; }
    }

    public class HoleFeature : FeatureEntity
    {
        internal HoleFeatureType _type;
        internal IppDefinition _placement = IppDefinition.Create(IppDefinitionType.Dif_FixedPos);
        internal McObjectId _offset1, _offset2;
        public double Diameter { get; set; }
        public double Depth { get; set; }
        public bool IsFullDepth { get; set; }
        public HoleSeatType SeatType { get; set; }
        public double SeatDiameter { get; set; }
        public double SeatDepth { get; set; }
        public double SeatAngle { get; set; }
        public bool FlatBottom { get; set; } = true;
        public double BottomAngle { get; set; }
        public McObjectId FaceId => _placement.TargetPlaneId;
        public McObjectId TerminalFaceId { get; set; }
        /// <summary>The placement; two-edge offsets are read from their document variables.</summary>
        public IppDefinition? GetPlacement()
        {
            var c = (IppDefinition)_placement.Clone();
            if (!_offset1.IsNull) (c.Param1, c.Param2) = (Get(_offset1), Get(_offset2));
            return c;
        }
        public bool SetPlacement(IppDefinition placement)
        {
            if (!placement.TargetPlaneId.IsFace || placement.DefType == IppDefinitionType.Dif_TwoEdges && placement._edges.Length != 2) return false;
            _placement = (IppDefinition)placement.Clone(); BindOffsets(); _status = Constants.McItemStatus.NeedUpdate;
            return true;
        }
        /// <summary>Two-edge offsets live in variables the hole hosts, made on first use.</summary>
        internal void BindOffsets()
        {
            if (_placement.DefType != IppDefinitionType.Dif_TwoEdges || Document is null) return;
            if (_offset1.IsNull) (_offset1, _offset2) = (Variable(_placement.Param1), Variable(_placement.Param2));
            else { if (!Near(Get(_offset1), _placement.Param1)) Set(_offset1, _placement.Param1); if (!Near(Get(_offset2), _placement.Param2)) Set(_offset2, _placement.Param2); }
        }
        static bool Near(double a, double b) => Math.Abs(a - b) <= 1e-12 * Math.Max(1, Math.Abs(a));
        /// <summary>The live thread on a face this hole made.</summary>
        public ThreadFeature? GetThread() => Host?._contents.Select(id => id.GetObject()).OfType<ThreadFeature>().FirstOrDefault(t => t._status != Constants.McItemStatus.Erased && t.ThreadFaceId.HostFeatureOrParentId == ID);
        internal override IEnumerable<McObjectId> Inputs() => _placement._edges.Select(e => e.ID).Prepend(_placement.TargetPlaneId);
    }

    public class ThreadFeature : FeatureEntity
    {
        internal McObjectId _pitch, _length;
        public McObjectId ThreadFaceId { get; internal set; }
        public McObjectId FrontEdgeId { get; set; }
        public bool IsRight { get; set; }
        public bool IsInternal { get; set; }
        public bool IsFullLength { get; set; }
        public double Pitch { get => Get(_pitch); set => Set(_pitch, value); }
        public double Length { get => IsFullLength ? Cylinder?.Length ?? double.NaN : Get(_length); set => Set(_length, value); }
        public McObjectId PitchVarID => _pitch;
        public McObjectId LengthVarID => _length;
        /// <summary>The face's cylinder, or the last one read while the face was there.</summary>
        Cylinder3d? Cylinder => _cylinder = Service.GetFEVGeometry(ThreadFaceId)?.CylinderSurf ?? _cylinder;
        internal Cylinder3d? _cylinder;
        /// <summary>Major and minor diameters of an ISO metric profile on the face's cylinder (d1 = d - 1.0825 P).</summary>
        public double MaxDiameter => 2 * (Cylinder?.Radius ?? double.NaN) + (IsInternal ? 1.0825 * Pitch : 0);
        public double MinDiameter => MaxDiameter - 1.0825 * Pitch;
        public string Designation => double.IsFinite(MaxDiameter) ? FormattableString.Invariant($"M{MaxDiameter:0.###}x{Pitch:0.###}") : "";
        internal override IEnumerable<McObjectId> Inputs() => [ThreadFaceId, FrontEdgeId];
    }

    /// <summary>Features that repeat other features: patterns and mirrors.</summary>
    public abstract class ArrayFeature : FeatureEntity
    {
        internal List<McObjectId> _sources = new();
        internal List<ArrayElementIndex> _suppressedElements = new();
        public int SourceItemsCount => _sources.Count;
        public McObjectId GetSourceItemFeature(int index) => index >= 0 && index < _sources.Count ? _sources[index] : McObjectId.Null;
        public bool HasSubFeatureItems => _sources.Any(s => s.GetObject() is ArrayFeature);
        public List<ArrayElementIndex>? GetSuppressedElementsIndices() => _suppressedElements.ToList();
        /// <summary>Suppresses or restores one repeated element (not the source, 0:0): circular ones by Index1, rectangular by both.</summary>
        public bool SetElementSuppressed(ArrayElementIndex index, bool suppressed)
        {
            var (i, j) = (index.Index1, index.Index2);
            if (!(this switch { CircularPatternFeature c => i > 0 && i < c.Size && j == 0, RectangularPatternFeature r => i >= 0 && j >= 0 && i < r.SizeX && j < r.SizeY && i + j > 0, _ => false })) return false;
            _suppressedElements.RemoveAll(x => x.Index1 == i && x.Index2 == j);
            if (suppressed) _suppressedElements.Add(new(i, j));
            _status = Constants.McItemStatus.NeedUpdate;
            return true;
        }
        /// <summary>The object that gives the pattern's direction of the given index (0: first direction or axis, 1: second direction).</summary>
        public virtual McGeomParam? GetDirection(int index) => null;
        internal override IEnumerable<McObjectId> Inputs() => _sources;
    }

    public class CircularPatternFeature : ArrayFeature
    {
        internal McGeomParam _axis = new();
        internal McObjectId _count, _angle;
        public int Size { get => (int)Math.Round(Get(_count)); set => Set(_count, value); }
        public double Angle { get => Get(_angle, true); set => Set(_angle, value, true); }
        public McObjectId CountParamVarID => _count;
        public McObjectId AngleParamVarID => _angle;
        public override McGeomParam? GetDirection(int index) => index == 0 ? (McGeomParam)_axis.Clone() : null;
        internal override IEnumerable<McObjectId> Inputs() => base.Inputs().Append(_axis.ID);
    }

    public class RectangularPatternFeature : ArrayFeature
    {
        internal McObjectId _sizeX, _sizeY, _stepX, _stepY;
        internal List<McGeomParam> _directions = new();
        public override McGeomParam? GetDirection(int index) => index >= 0 && index < _directions.Count ? (McGeomParam)_directions[index].Clone() : null;
        public int SizeX => (int)Math.Round(Get(_sizeX));
        public int SizeY => (int)Math.Round(Get(_sizeY));
        public double DistancesX => Get(_stepX);
        public double DistancesY => Get(_stepY);
        public McObjectId SizeXParamVarID => _sizeX;
        public McObjectId SizeYParamVarID => _sizeY;
        public McObjectId DistancesXParamVarID => _stepX;
        public McObjectId DistancesYParamVarID => _stepY;
    }

    public class MirrorFeature : ArrayFeature
    {
        internal McObjectId _plane;
        /// <summary>Mirrors about a work plane or a planar face.</summary>
        public bool SetPlane(McObjectId plane)
        {
            if (plane.GetObject() is not WorkPlane && Service.GetFEVGeometry(plane)?.GeometryType != FEVGeometryType.eFEVPlane) return false;
            _plane = plane; _status = Constants.McItemStatus.NeedUpdate;
            return true;
        }
        internal override IEnumerable<McObjectId> Inputs() => base.Inputs().Append(_plane);
    }

    public abstract class EdgeFeature : FeatureEntity
    {
        internal List<McObjectId> _edges = new();
        internal McObjectId _size;
        public List<McObjectId>? GetEdges() => _edges.ToList();
        internal override IEnumerable<McObjectId> Inputs() => _edges;
    }
    public class FilletFeature : EdgeFeature
    {
        public double Radius => Get(_size);
        public McObjectId RadiusParamVarID => _size;
    }
    public class ChamferFeature : EdgeFeature
    {
        public double Distance => Get(_size);
        public McObjectId DistanceParamVarID => _size;
    }

    public class ThicknessFeature : FeatureEntity
    {
        internal McObjectId _thickness, _surface, _hostFeature;
        internal List<McObjectId>? _openFaces = new();
        internal Dictionary<McObjectId, double> _faceThickness = new();
        public McObjectId SurfaceId => _surface;
        public McObjectId HostFeatureID => _hostFeature;
        public FeatureDirection Direction { get; set; }
        public List<McObjectId>? OutFaces => _openFaces?.ToList();
        /// <summary>The thickness of one face, or the common thickness for a null id.</summary>
        public double GetFaceThickness(McObjectId face) => _faceThickness.TryGetValue(face, out var t) ? t : Get(_thickness);
        internal override IEnumerable<McObjectId> Inputs() => (_openFaces ?? []).Append(_surface);
    }

    public class AssocRotateFeature : FeatureEntity
    {
        internal McObjectId _x, _y, _z;
        public McObjectId RotateXParamVarID => _x;
        public McObjectId RotateYParamVarID => _y;
        public McObjectId RotateZParamVarID => _z;
    }

    public class WorkPlane : HistoryItem
    {
        internal Plane3d _position = new(Point3d.Origin, Vector3d.ZAxis);
        internal List<McGeomParam> _definition = new();
        internal McObjectId _param;
        public WPLDefinitionType DefinitionType { get; internal set; }
        public List<McGeomParam>? GetDefinitionParams() => _definition.Select(p => (McGeomParam)p.Clone()).ToList();
        public McObjectId ParamVarID => _param;
        /// <summary>An offset plane lies its parameter's distance along the normal of its base (a work plane or planar face).</summary>
        public Plane3d? Position => _definition.Count == 1 && !_param.IsNull
            ? PlaneOf(_definition[0].ID) is { } b ? new(b.Origin + b.Normal * Get(_param), b.DirU, b.DirV) : null
            : new(_position.Origin, _position.DirU, _position.DirV);
        /// <summary>Redefines an offset plane on another base; the base must be planar and not built on this plane.</summary>
        public bool SetDefinitionParams(List<McGeomParam> references)
        {
            references = references.Select(r => new McGeomParam { ID = Host?.OwnOrigin(r.ID) ?? r.ID }).ToList();
            if (_param.IsNull || references.Count != 1 || PlaneOf(references[0].ID) is null || references[0].ID == ID
                || references[0].ID.GetObject() is HistoryItem h && h.GetDependsOn(true, false).Contains(ID)) return false;
            (_definition, _status) = (references.Select(r => (McGeomParam)r.Clone()).ToList(), Constants.McItemStatus.NeedUpdate);
            return true;
        }
        internal static Plane3d? PlaneOf(McObjectId id) => id.IsNull ? null : id.GetObject() is WorkPlane w ? w.Position : Service.GetFEVGeometry(id)?.Plane;
        internal override IEnumerable<McObjectId> Inputs() => _definition.Select(p => p.ID).Append(_param);
    }

    public class WorkAxis : HistoryItem
    {
        internal LineSeg3d _position = new(Point3d.Origin, new(0, 0, 1));
        internal List<McGeomParam> _definition = new();
        public WPLDefinitionType DefinitionType { get; internal set; }
        public List<McGeomParam> GetDefinitionParams() => _definition.Select(p => (McGeomParam)p.Clone()).ToList();
        public LineSeg3d PositionAsLineSeg => new(_position.StartPoint, _position.EndPoint);
        internal override IEnumerable<McObjectId> Inputs() => _definition.Select(p => p.ID);
    }

    public class WorkPoint : HistoryItem
    {
        internal List<McGeomParam> _definition = new();
        public WPLDefinitionType DefinitionType { get; internal set; }
        public Point3d Position { get; internal set; }
        public List<McGeomParam> GetDefinitionParams() => _definition.Select(p => (McGeomParam)p.Clone()).ToList();
        internal override IEnumerable<McObjectId> Inputs() => _definition.Select(p => p.ID);
    }

    /// <summary>The document-level history: its global coordinate planes.</summary>
    public sealed class Mc3dHistory
    {
        readonly McDocument _document;
        internal Mc3dHistory(McDocument document) { _document = document; }
        public WorkPlane GetGCSElement(GCSElementType type)
        {
            if (_document.Gcs.Length == 0)
                _document.Gcs = new[] { (Vector3d.XAxis, Vector3d.YAxis), (Vector3d.YAxis, Vector3d.ZAxis), (Vector3d.ZAxis, Vector3d.XAxis) }
                    .Select((axes, i) => new WorkPlane { DocId = _document.ID, _name = ((GCSElementType)i).ToString(), _position = new(Point3d.Origin, axes.Item1, axes.Item2) }.ID).ToArray();
            return (WorkPlane)_document.Gcs[(int)type].GetObject()!;
        }
    }

    /// <summary>The sheet-metal view of a feature.</summary>
    public interface ISmSolid
    {
        HistoryItem FeatureEnt { get; }
        Mc3dSolid Solid { get; }
        McObjectId ProfileID { get; }
        SmExtrusionType ExtrusionType { get; }
        bool IsReversedDirection { get; }
        McObjectId Dist1VarID { get; }
        McObjectId Dist2VarID { get; }
        McObjectId ThicknessVarID { get; }
        McObjectId RadiusVarID { get; }
    }
}
