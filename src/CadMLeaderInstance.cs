/*
 * Handles multileaders with block content. ResolveCreation checks the block, the leader points,
 * the scale and the named local style, and returns the style id that Create needs. Create builds
 * the leader with one leader line through the spec's points on its workplane. VerifyCreated
 * compares such a leader against the same spec within 1e-7.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>Multileaders with block content: their style and block, the leader built on the spec's plane, and the check of what was stored.</summary>
internal static class CadMLeaderInstance
{
    /// <summary>The local multileader style the spec names; its block must be a plain local definition.</summary>
    public static ObjectId ResolveCreation(MLeaderBlockSpec spec, Database db, Transaction tr, Action cancel)
    {
        cancel();
        // The block id is discarded here; the call only makes a missing or non-local block fail
        // before the style lookup.
        Block(spec, db, tr);
        // A NaN scale fails the IsFinite test even though NaN <= 0 is false.
        if (spec.Points.Length < 2 || spec.BlockScale <= 0 || !double.IsFinite(spec.BlockScale))
            throw new DomainException("INVALID_ARGUMENT", "A block multileader needs at least two leader points and a positive block scale.");
        var styles = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId, OpenMode.ForRead);
        // Names containing '|' are refused. The style must be exactly MLeaderStyle, not a subtype,
        // and owned directly by the style dictionary.
        if (spec.MLeaderStyle.Contains('|') || !styles.Contains(spec.MLeaderStyle) || tr.GetObject(styles.GetAt(spec.MLeaderStyle), OpenMode.ForRead) is not { } style
            || style.GetType() != typeof(MLeaderStyle) || style.OwnerId != db.MLeaderStyleDictionaryId)
            throw new DomainException("ANNOTATION_STYLE_UNAVAILABLE", "Explicit local multileader style does not exist.", false);
        return style.ObjectId;
    }

    /// <summary>
    /// The name must exist and name a record that is not a layout, anonymous, from an external
    /// reference or dependent.
    /// </summary>
    static ObjectId Block(MLeaderBlockSpec spec, Database db, Transaction tr)
    {
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (!blocks.Has(spec.BlockName) || tr.GetObject(blocks[spec.BlockName], OpenMode.ForRead) is not BlockTableRecord { IsLayout: false, IsAnonymous: false, IsFromExternalReference: false, IsDependent: false } block)
            throw new DomainException("BLOCK_UNAVAILABLE", "The block multileader's content must be a local block definition.", false, new { block = spec.BlockName });
        return block.ObjectId;
    }

    public static MLeader Create(MLeaderBlockSpec spec, ObjectId style, Database db, Transaction tr, Action cancel)
    {
        var leader = new MLeader { ContentType = ContentType.BlockContent, MLeaderStyle = style, BlockContentId = Block(spec, db, tr), BlockScale = new Scale3d(spec.BlockScale), BlockRotation = spec.BlockRotation };
        leader.BlockPosition = DrawingWorkplaneNative.World(spec, spec.BlockPosition.X, spec.BlockPosition.Y);
        // One leader carries one line, and the spec's points become its vertices in order.
        // VerifyCreated depends on that single line.
        var line = leader.AddLeaderLine(leader.AddLeader());
        foreach (var p in spec.Points) { cancel(); leader.AddLastVertex(line, DrawingWorkplaneNative.World(spec, p.X, p.Y)); }
        // The normal is set only when a workplane is given.
        if (spec.Workplane is not null) leader.Normal = Vector3d.ZAxis.TransformBy(DrawingWorkplaneNative.Matrix(spec.Workplane));
        return leader;
    }

    public static void VerifyCreated(MLeader leader, MLeaderBlockSpec spec, Database db, Transaction tr, Action cancel)
    {
        cancel();
        // Single throws unless all leaders together hold exactly one line.
        var line = leader.GetLeaderIndexes().SelectMany(leader.GetLeaderLineIndexes).Single();
        // Vertex count must equal the point count, and each vertex and the block position must lie
        // within 1e-7 of its workplane-mapped point.
        var same = leader.ContentType == ContentType.BlockContent && leader.BlockContentId == Block(spec, db, tr) && leader.VerticesCount(line) == spec.Points.Length
            && spec.Points.Select((p, i) => leader.GetVertex(line, i).DistanceTo(DrawingWorkplaneNative.World(spec, p.X, p.Y)) <= 1e-7).All(x => x)
            && leader.BlockPosition.DistanceTo(DrawingWorkplaneNative.World(spec, spec.BlockPosition.X, spec.BlockPosition.Y)) <= 1e-7;
        if (!same) throw new DomainException("NATIVE_GEOMETRY_MISMATCH", "The created block multileader does not hold the requested block, leader points and position.");
    }
}
