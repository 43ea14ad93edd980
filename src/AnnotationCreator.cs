using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// Builds text multileaders, tables and hatches in local XY with the styles Resolve found (style:
/// the text style; annotationStyle: the multileader or table style), and completes them once they
/// are in the database.
/// </summary>
internal static class AnnotationCreator
{
    static Point3d P(Point2 p) => new(p.X, p.Y, 0);
    static DomainException Invalid(string message) => new("INVALID_ARGUMENT", message);

    public static Entity Create(EntitySpec spec, ObjectId style, ObjectId annotationStyle) => spec switch
    {
        MLeaderSpec leader => Leader(leader, style, annotationStyle),
        TableSpec table => Table(table, annotationStyle),
        HatchSpec hatch => Hatch(hatch),
        // Its pattern, plane and loops are set by CadAssociativeHatch.Complete once it is in the database.
        AssociativeHatchSpec => new Hatch(),
        _ => throw Invalid("Unsupported annotation type."),
    };

    static MLeader Leader(MLeaderSpec spec, ObjectId style, ObjectId leaderStyle)
    {
        if (spec.Points.Length < 2 || spec.TextHeight <= 0 || spec.Text.Length == 0) throw Invalid("A multileader needs two leader points or more, text and a positive text height.");
        var leader = new MLeader { ContentType = ContentType.MTextContent, MLeaderStyle = leaderStyle };
        var line = leader.AddLeaderLine(leader.AddLeader());
        foreach (var p in spec.Points) leader.AddLastVertex(line, P(p));
        var (last, before) = (P(spec.Points[^1]), P(spec.Points[^2]));
        var direction = (last - before).X >= 0 ? Vector3d.XAxis : -Vector3d.XAxis;
        leader.SetDogleg(0, direction);
        leader.TextLocation = last + direction * leader.GetDoglegLength(0);
        leader.MText = new MText { Contents = spec.Text, TextHeight = spec.TextHeight, TextStyleId = style, Location = leader.TextLocation,
            Attachment = direction.X > 0 ? AttachmentPoint.MiddleLeft : AttachmentPoint.MiddleRight };
        return leader;
    }

    static Table Table(TableSpec spec, ObjectId tableStyle)
    {
        if (spec.Rows < 1 || spec.Columns < 1 || spec.RowHeight <= 0 || spec.ColumnWidth <= 0 || spec.Cells.Length > spec.Rows || spec.Cells.Any(r => r.Length > spec.Columns))
            throw Invalid("A table needs at least one row and column, positive sizes, and no more cell texts than cells.");
        var table = new Table { Position = P(spec.Position), TableStyle = tableStyle };
        table.SetSize(spec.Rows, spec.Columns);
        for (int r = 0; r < spec.Rows; r++) table.SetRowHeight(r, spec.RowHeight);
        for (int c = 0; c < spec.Columns; c++) table.SetColumnWidth(c, spec.ColumnWidth);
        for (int r = 0; r < spec.Cells.Length; r++) for (int c = 0; c < spec.Cells[r].Length; c++) table.SetTextString(r, c, spec.Cells[r][c]);
        return table;
    }

    static Hatch Hatch(HatchSpec spec)
    {
        var hatch = new Hatch
        {
            PatternScale = spec.PatternScale, PatternAngle = spec.PatternAngle,
            HatchStyle = spec.Style switch { "normal" => HatchStyle.Normal, "outer" => HatchStyle.Outer, "ignore" => HatchStyle.IgnoreIslands, _ => throw Invalid("style is normal, outer or ignore.") },
        };
        hatch.SetHatchPattern(HatchPatternType.PreDefined, spec.Pattern);
        if (spec.Loops.Length == 0) throw Invalid("A hatch needs at least one loop.");
        for (int i = 0; i < spec.Loops.Length; i++)
        {
            var loop = spec.Loops[i];
            var type = i == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default;
            if (loop.Vertices is { Length: >= 3 } vertices && (loop.Bulges is null || loop.Bulges.Length == vertices.Length))
                hatch.AppendLoop(type, new Point2dCollection(vertices.Select(v => new Point2d(v.X, v.Y)).ToArray()), new DoubleCollection(loop.Bulges ?? new double[vertices.Length]));
            else if (loop.Vertices is null && loop.Center is { } c && loop.Radius > 0)
                hatch.AppendLoop(type, new Point2dCollection([new Point2d(c.X - loop.Radius, c.Y), new Point2d(c.X + loop.Radius, c.Y)]), new DoubleCollection([1.0, 1.0]));
            else throw Invalid("Each hatch loop is three vertices or more (with one bulge each when bulges are given), or a center and a positive radius.");
        }
        return hatch;
    }

    /// <summary>Once in the database: a table lays out its cells and a hatch with its loops evaluates its fill.</summary>
    public static void Complete(Entity entity, EntitySpec spec)
    {
        if (entity is Table table && spec is TableSpec) table.GenerateLayout();
        if (entity is Hatch hatch && spec is HatchSpec) hatch.EvaluateHatch(true);
    }
}
