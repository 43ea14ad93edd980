/*
 * Resolve turns handles into ids of closed planar curves in the space. Create builds regions from
 * clones of those curves and keeps the result only if exactly one region comes out.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>Regions from closed planar curves of the target space; the sources stay as they are.</summary>
internal static class RegionCreator
{
    public static ObjectId[] Resolve(RegionSpec spec, Database db, Transaction tr, ObjectId space)
    {
        // An empty list is rejected before any handle is looked up.
        if (spec.SourceHandles.Length == 0) throw new DomainException("INVALID_ARGUMENT", "A region needs source curves.");
        return spec.SourceHandles.Select(h => CurveSources.Open<Curve>(h, db, tr, space, CurveSources.ClosedPlanar, "Region sources are closed planar curves.").ObjectId).ToArray();
    }

    public static Region Create(RegionSpec spec, ObjectId[] sources, Transaction tr)
    {
        using var curves = new DBObjectCollection();
        // Clones are used, so the source curves stay as they are.
        curves.AddRange(sources.Select(id => (DBObject)((Curve)tr.GetObject(id, OpenMode.ForRead)).Clone()));
        var regions = Region.CreateFromCurves(curves);
        // Two disjoint circles, for example, give two regions and fail with a count of 2.
        if (regions.Count != 1)
        {
            foreach (DBObject extra in regions) extra.Dispose();
            throw new DomainException("INVALID_ARGUMENT", "The source curves must bound exactly one region.", false, new { regions = regions.Count });
        }
        return (Region)regions[0];
    }
}
