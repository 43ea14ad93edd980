// Stands in for nanoCAD's managed API (Multicad.Mc3D): nanoCAD is not on these machines.
// Geometry of faces, edges and vertices of bodies, and the sketch being edited.
using Multicad.Geometry;

namespace Multicad.Mc3D
{
    public enum FEVGeometryQueryMode { All, Middle, CombinedComponentLocal }
    public enum FEVGeometryType { eFEVPoint, eFEVLine, eFEVArc, eFEVPlane, eFEVCylinder, eFEVOther }
    /// <summary>Surface kind names of face geometry.</summary>
    public static class Mc3dGeometryType { public const FEVGeometryType Cylinder = FEVGeometryType.eFEVCylinder; }
    /// <summary>Curve kind names of edge geometry.</summary>
    public static class SubentityGeometryType { public const FEVGeometryType CircularArc = FEVGeometryType.eFEVArc; }

    /// <summary>The geometry of one face, edge or vertex.</summary>
    public sealed class FEVGeometry : IDisposable
    {
        readonly object? _value;
        internal FEVGeometry(FEVGeometryType type, object? value) { GeometryType = type; _value = value; }
        public FEVGeometryType GeometryType { get; }
        public Plane3d? Plane => _value as Plane3d;
        public Cylinder3d? CylinderSurf => _value as Cylinder3d;
        public LineSeg3d? LineSeg => _value as LineSeg3d;
        public CircArc3d? CircArc => _value as CircArc3d;
        public Point3d Point => _value is Point3d p ? p : Point3d.NaN;
        public Curve3d? AsCurve() => _value as Curve3d;
        public void Dispose() { }
    }

    public static class Service
    {
        public static double Tol3d => 1e-8;
        public static FEVGeometry? GetFEVGeometry(McObjectId id, FEVGeometryQueryMode mode = FEVGeometryQueryMode.All) =>
            id.Sub == 0 ? null : McTopology.Find(new(id.Doc, id.Key), id.GsMarker)?.Geometry();
        /// <summary>The faces, edges or vertices of the given kind that touch a face, edge or vertex.</summary>
        public static List<McObjectId>? GetLinkedFEVsToObject(McObjectId id, FEVGeometryType type)
        {
            var body = new McObjectId(id.Doc, id.Key);
            return id.Sub == 0 || McTopology.Find(body, id.GsMarker) is not { } s ? null
                : s.Links.Select(m => McTopology.Find(body, m)).Where(l => l is not null && l.Type == type).Select(l => new McObjectId(id.Doc, id.Key, l!.Kind, l.Marker)).ToList();
        }
        public static McObjectId GetActiveEditSketchID() => McStore.Active?.EditSketch ?? McObjectId.Null;
        public static PlanarSketch? GetActiveEditSketch() => GetActiveEditSketchID().GetObjectOfType<PlanarSketch>();
    }
}

namespace Multicad.Geometry
{
    /// <summary>Curve kind names used to filter edges.</summary>
    public static class EntityGeomType
    {
        public const Mc3D.FEVGeometryType LineSeg = Mc3D.FEVGeometryType.eFEVLine;
        public const Mc3D.FEVGeometryType Circle = Mc3D.FEVGeometryType.eFEVArc;
    }
}
