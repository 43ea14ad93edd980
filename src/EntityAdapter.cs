/*
 * Turns native drawing entities into listing summaries and full reads. Summary and Detail both
 * look up the exact runtime type in the Geometry table. A type without an entry is reported as
 * "Unknown", or as "PointCloud" by name, and Detail refuses it. Detail joins the type's geometry
 * reader with the stored display properties, and, on request, bounds and editing flags. The
 * dimension association and the editing flags both read the database's top transaction, so they
 * only give results while a transaction is open.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>What an entity is and where it sits: enough to list it without reading its geometry.</summary>
internal sealed record EntitySummary(EntityRef @ref, string type, string native_type, LayerInfo layer, string space, string owner_handle, string detail_support);

/// <summary>An entity's full read: its summary, geometry in the named coordinate system, and stored display properties.</summary>
internal sealed record EntityDetail(EntitySummary summary, object geometry, object properties, object? overrides, object? editing, string coordinate_system = "WCS");

/// <summary>Turns native entities into summaries and details. Types it has no geometry reader for are "Unknown".</summary>
internal static class EntityAdapter
{
    /// <summary>
    /// P and V flatten points and vectors to [X, Y, Z] arrays, the shape every reader below emits.
    /// Hatch loop curves reuse the same Geometry table, which is assigned by the time any reader
    /// runs. A loop curve whose type has no entry gets null geometry.
    /// </summary>
    static double[] P(Point3d p) => [p.X, p.Y, p.Z];
    static double[] V(Vector3d v) => [v.X, v.Y, v.Z];

    /// <summary>Geometry readers by exact native type.</summary>
    static readonly Dictionary<Type, Func<Entity, object>> Geometry = new[]
    {
        On<Line>(l => new { start = P(l.StartPoint), end = P(l.EndPoint), length = l.Length }),
        On<Circle>(c => new { center = P(c.Center), radius = c.Radius, normal = V(c.Normal) }),
        On<Arc>(a => new { center = P(a.Center), radius = a.Radius, start_angle = a.StartAngle, end_angle = a.EndAngle, normal = V(a.Normal), start = P(a.StartPoint), end = P(a.EndPoint) }),
        On<Ellipse>(x => new { center = P(x.Center), major_axis = V(x.MajorAxis), radius_ratio = x.RadiusRatio, start_angle = x.StartAngle, end_angle = x.EndAngle, normal = V(x.Normal) }),
        On<Polyline>(p => new
        {
            closed = p.Closed, elevation = p.Elevation, normal = V(p.Normal),
            vertices = Enumerable.Range(0, p.NumberOfVertices).Select(i => new { point = new[] { p.GetPoint2dAt(i).X, p.GetPoint2dAt(i).Y }, bulge = p.GetBulgeAt(i), start_width = p.GetStartWidthAt(i), end_width = p.GetEndWidthAt(i) }).ToArray(),
        }),
        On<Spline>(s => new
        {
            degree = s.Degree, closed = s.Closed, periodic = s.IsPeriodic, rational = s.Rational,
            fit_points = Enumerable.Range(0, s.NumFitPoints).Select(i => P(s.GetFitPointAt(i))).ToArray(),
            control_points = Enumerable.Range(0, s.NumControlPoints).Select(i => P(s.GetControlPointAt(i))).ToArray(),
            knots = s.Knots.ToArray(), weights = Enumerable.Range(0, s.NumControlPoints).Select(s.WeightAt).ToArray(),
        }),
        On<DBPoint>(p => new { position = P(p.Position), normal = V(p.Normal) }),
        On<DBText>(Text),
        On<MText>(m => new { contents = m.Contents, text = m.Text, location = P(m.Location), text_height = m.TextHeight, width = m.Width, rotation = m.Rotation, attachment = m.Attachment.ToString(), normal = V(m.Normal), style = m.TextStyleName }),
        On<Hatch>(h => new
        {
            pattern_type = h.PatternType.ToString(), pattern_name = h.PatternName, pattern_scale = h.PatternScale, pattern_angle = h.PatternAngle, style = h.HatchStyle.ToString(),
            associative = h.Associative, elevation = h.Elevation, normal = V(h.Normal), area = h.Area,
            loops = Enumerable.Range(0, h.NumberOfLoops).Select(i => new { type = h.GetLoopAt(i).LoopType.ToString(), curves = h.GetLoopAt(i).Curves.Select(c => new { type = c.GetType().Name, geometry = Geometry!.TryGetValue(c.GetType(), out var read) ? read(c) : null }).ToArray() }).ToArray(),
            associated = h.GetAssociatedObjectIds().Select(id => id.Handle.ToString()).ToArray(),
        }),
        On<BlockReference>(b => new { block = b.Name, position = P(b.Position), scale = new[] { b.ScaleFactors.X, b.ScaleFactors.Y, b.ScaleFactors.Z }, rotation = b.Rotation, normal = V(b.Normal), attributes = b.AttributeCollection.Count }),
        On<AttributeDefinition>(a => new { tag = a.Tag, prompt = a.Prompt, text = Text(a), invisible = a.Invisible, constant = a.Constant }),
        On<Table>(t => CadTableEditingReader.Capture(t, () => { })),
        On<MLeader>(l => new
        {
            content = l.ContentType.ToString(), mleader_style = l.MLeaderStyle.IsNull ? null : l.MLeaderStyle.Handle.ToString(),
            layout = l.MText is { } text ? CadMLeaderStyleConsumerLayout.Capture(l, text, () => { }) : (object?)null,
            block = l.BlockContentId.IsNull ? null : l.BlockContentId.Handle.ToString(), block_position = l.ContentType == ContentType.BlockContent ? P(l.BlockPosition) : null,
        }),
        On<AlignedDimension>(Dimension), On<RotatedDimension>(Dimension), On<RadialDimension>(Dimension), On<DiametricDimension>(Dimension),
        On<Point3AngularDimension>(Dimension), On<OrdinateDimension>(Dimension), On<ArcDimension>(Dimension), On<RadialDimensionLarge>(Dimension),
        On<FeatureControlFrame>(f => new { text = f.Text, location = P(f.Location), direction = V(f.Direction), normal = V(f.Normal) }),
        On<Wipeout>(w => new { vertices = w.GetVertices().Select(P).ToArray(), normal = V(w.Normal), show_frame = w.ShowFrame }),
        On<Polyline3d>(p => new { closed = p.Closed, vertices = Enumerable.Range(0, p.NumberOfVertices).Select(i => P(p.GetVertexAt(i))).ToArray() }),
        On<Xline>(x => new { base_point = P(x.BasePoint), direction = V(x.UnitDir) }),
        On<Ray>(x => new { base_point = P(x.BasePoint), direction = V(x.UnitDir) }),
        On<Helix>(h => new { base_center = P(h.BaseCenter), axis = V(h.AxisVector), start = P(h.StartPoint), base_radius = h.BaseRadius, top_radius = h.TopRadius, height = h.Height, turns = h.Turns, counter_clockwise = h.Twist }),
        On<Region>(r => new { area = r.Area, normal = V(r.Normal) }),
        On<Solid3d>(s => SolidGeometryReader.Read(s, CancellationToken.None)),
        On<ExtrudedSurface>(x => new { direction = V(x.Direction), area = x.GetArea() }),
    }.ToDictionary();

    /// <summary>
    /// Wraps a typed reader into an entry keyed by typeof(T). The cast inside holds because lookups
    /// use entity.GetType(), which matches only T exactly. A subclass of a listed type therefore
    /// finds no entry through its base.
    /// </summary>
    static KeyValuePair<Type, Func<Entity, object>> On<T>(Func<T, object> read) where T : Entity => new(typeof(T), e => read((T)e));

    /// <summary>A dimension's defining points, in the order its kind takes them, its measurement and the text shown.</summary>
    static object Dimension(Dimension d) => new
    {
        points = (d switch
        {
            AlignedDimension a => [a.XLine1Point, a.XLine2Point, a.DimLinePoint], RotatedDimension r => [r.XLine1Point, r.XLine2Point, r.DimLinePoint],
            RadialDimension r => [r.Center, r.ChordPoint], DiametricDimension r => [r.ChordPoint, r.FarChordPoint],
            Point3AngularDimension a => [a.CenterPoint, a.XLine1Point, a.XLine2Point, a.ArcPoint], OrdinateDimension o => [o.DefiningPoint, o.LeaderEndPoint],
            ArcDimension a => [a.Center, a.XLine1Point, a.XLine2Point, a.ArcPoint], RadialDimensionLarge j => [j.Center, j.ChordPoint, j.OverrideCenter, j.JogPoint],
            _ => Array.Empty<Point3d>(),
        }).Select(P).ToArray(),
        rotation = d is RotatedDimension rotated ? rotated.Rotation : (double?)null,
        association = Association(d),
        measurement = d.Measurement, text_override = d.DimensionText, text_position = P(d.TextPosition), dimension_style = d.DimensionStyle.IsNull ? null : d.DimensionStyle.Handle.ToString(), normal = V(d.Normal) };

    /// <summary>The association state of a dimension kind that can be associated, with the token its edits must name.</summary>
    static object? Association(Dimension d)
    {
        // Returns null for an entity with no ObjectId, for a dimension kind
        // CadDimensionAssociation does not support, and when no top transaction is open. That
        // transaction is handed to Capture.
        if (d.ObjectId.IsNull || !CadDimensionAssociation.Supported(d.GetType()) || d.Database.TransactionManager.TopTransaction is not { } tr) return null;
        // Passes a no-op callback, as the Table and MLeader readers above do, and ObjectId.Null as
        // the last argument.
        var state = CadDimensionAssociation.Capture(d, d.Database, tr, () => { }, ObjectId.Null);
        // associated is true only when the captured association id is non-null. The token is
        // returned so that later edits can name it.
        return new { association_token = state.Token, associated = !state.Association.IsNull, points = state.Points };
    }

    /// <summary>
    /// Shared by the DBText and AttributeDefinition readers. The attribute reader nests this object
    /// under its own text key. Alignment modes are written as their enum names.
    /// </summary>
    static object Text(DBText t) => new { text = t.TextString, position = P(t.Position), alignment_point = P(t.AlignmentPoint), height = t.Height, rotation = t.Rotation, width_factor = t.WidthFactor, oblique = t.Oblique, horizontal_mode = t.HorizontalMode.ToString(), vertical_mode = t.VerticalMode.ToString(), normal = V(t.Normal), style = t.TextStyleName };

    /// <summary>
    /// The entity's identity, type, layer and space. An entity owned by Model space is "model", any
    /// other top-level one "paper", and anything else "block_definition".
    /// </summary>
    public static EntitySummary Summary(Entity entity, ObjectId modelId, string instance, string documentId, bool topLevel = false)
    {
        // Support is decided by exact runtime type, the same test Detail makes, so a summary's
        // detail_support predicts whether Detail will succeed.
        var known = Geometry.ContainsKey(entity.GetType());
        // Point clouds are matched by type name. They keep "PointCloud" as their type even though
        // they have no entry here; every other type without a reader becomes "Unknown".
        var type = known ? entity.GetType().Name : entity.GetType().Name == "PointCloud" ? "PointCloud" : "Unknown";
        // The space is decided in order. An owner equal to modelId gives "model", otherwise the
        // caller's topLevel flag gives "paper", and anything else is "block_definition". Because
        // topLevel defaults to false, a caller that omits it gets "block_definition" for every
        // entity outside Model space.
        return new EntitySummary(new EntityRef(instance, documentId, Validation.NormalizeHandle(entity.Handle.ToString())), type, entity.GetType().Name,
            new LayerInfo(entity.Layer, entity.LayerId.Handle.ToString()),
            entity.OwnerId == modelId ? "model" : topLevel ? "paper" : "block_definition",
            entity.OwnerId.Handle.ToString(), known ? "supported" : type == "PointCloud" ? "specialized_reader" : "unsupported_type");
    }

    /// <summary>The full read. Unknown types fail with UNSUPPORTED_ENTITY_TYPE.</summary>
    public static EntityDetail Detail(Entity entity, EntitySummary summary, CancellationToken cancellation, bool includeOverrides, bool includeEditing)
    {
        // Checked once, before any lookup or reading.
        cancellation.ThrowIfCancellationRequested();
        // Throws for each type whose summary is not "supported", PointCloud included, and attaches
        // that summary to the error.
        if (!Geometry.TryGetValue(entity.GetType(), out var read))
            throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Geometry for this type is not supported.", false, new { summary });
        // Bounds is nullable; an entity without extents reports null bounds instead of failing.
        object? bounds = entity.Bounds is { } box ? new { min = P(box.MinPoint), max = P(box.MaxPoint) } : null;
        // Editable as modify_entities takes it: a top-level entity on an unlocked local layer.
        var editable = summary.space != "block_definition"
            && entity.Database.TransactionManager.TopTransaction?.GetObject(entity.LayerId, OpenMode.ForRead) is LayerTableRecord { IsLocked: false, IsDependent: false };
        // The overrides and editing objects are null unless requested. transformable and erasable
        // always carry the same value. That value is false when the entity sits in a block
        // definition, its layer is locked or dependent, or no top transaction is open, since the
        // null-conditional read then yields no LayerTableRecord.
        return new EntityDetail(summary, read(entity), StoredProperties(entity), includeOverrides ? new { bounds } : null,
            includeEditing ? new { transformable = editable, erasable = editable } : null);
    }

    /// <summary>The display properties stored on the entity itself, ByLayer and ByBlock values as they are.</summary>
    public static object StoredProperties(Entity entity)
    {
        // The color is read once so every test below sees the same value.
        var color = entity.Color;
        // The color method is tested in order: by_layer, by_block, aci, and true_color for
        // anything else. aci is filled only for ACI colors and rgb only when IsByColor holds.
        // lineweight is the numeric enum value.
        return new
        {
            color = new { method = color.IsByLayer ? "by_layer" : color.IsByBlock ? "by_block" : color.IsByAci ? "aci" : "true_color", aci = color.IsByAci ? (int?)color.ColorIndex : null, rgb = color.IsByColor ? new int[] { color.Red, color.Green, color.Blue } : null },
            layer = entity.Layer, linetype = entity.Linetype, linetype_scale = entity.LinetypeScale, lineweight = (int)entity.LineWeight,
            transparency = CadAppearanceProperties.ReadTransparency(entity.Transparency), visible = entity.Visible,
        };
    }
}
