/*
 * Dimension associativity for CadDimensionAssociationWriter: reading a dimension's association
 * into a Snapshot with a token, resolving requested bindings, posting, refreshing and detaching
 * the native association, and the checks that compare before and after. Aligned and rotated
 * dimensions are supported; their two extension-line points (xline1, xline2) bind to the start,
 * end or middle of a line or arc, or the center of a circle or arc, in the same space.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadDimensionAssociation
{
    /// <summary>Native ids and points stay out of the serialized form (budgets, details); AssociationData carries them as handles.</summary>
    internal sealed record PointState(string Role, [property: JsonIgnore] ObjectId Source, string Snap, [property: JsonIgnore] Point3d Evaluated);

    /// <summary>
    /// A dimension's state: its association object (null when it has none), active points and
    /// flags (one bit per bound point), definition, owned metadata apart from the association, the
    /// extension dictionary that holds it, and a token over all of these and the sources.
    /// </summary>
    internal sealed record Snapshot(string Kind, [property: JsonIgnore] ObjectId Association, int Flags, PointState[] Points, JsonElement Definition,
        JsonElement Metadata, [property: JsonIgnore] ObjectId[] Containers, object AssociationData, string Token);

    internal sealed record Posted([property: JsonIgnore] ObjectId Association, object BeforeUpdate, object AfterUpdate);

    static readonly string[] Snaps = ["start", "end", "mid", "center"];

    internal static void Need(bool condition, string message, string code)
    { if (!condition) throw new DomainException(code, message); }

    internal static bool Supported(Type type) => type == typeof(AlignedDimension) || type == typeof(RotatedDimension);

    internal static (string, string) Roles(string kind)
    { Need(kind is "aligned" or "rotated", "Only aligned and rotated dimensions take associations.", "UNSUPPORTED_DIMENSION_ASSOCIATION"); return ("xline1", "xline2"); }

    internal static string? Id(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    internal static string? SafeId(ObjectId id) { try { return Id(id); } catch (Exception) { return null; } }

    static int Point(string role) => role == "xline1" ? 0 : 1;
    static ObjectSnapModes Mode(string snap) => (ObjectSnapModes)(1 << Array.IndexOf(Snaps, snap));
    static string Snap(ObjectSnapModes mode) => Snaps[System.Numerics.BitOperations.Log2((uint)mode)];
    static Point3d[] XLines(Dimension dimension) => dimension switch
    {
        AlignedDimension d => [d.XLine1Point, d.XLine2Point],
        RotatedDimension d => [d.XLine1Point, d.XLine2Point],
        _ => throw new DomainException("UNSUPPORTED_DIMENSION_ASSOCIATION", "Only aligned and rotated dimensions take associations."),
    };

    /// <summary>A source: a line, arc, circle or polyline of this database, top-level in space, on an unlocked layer.</summary>
    internal static Entity Source(ObjectId id, ObjectId space, Database db, Transaction tr, Action cancel)
    {
        cancel();
        var value = tr.GetObject(id, OpenMode.ForRead);
        Need(value is Line or Arc or Circle or Polyline && value.Database == db && value.OwnerId == space, "Association sources are lines, arcs, circles or polylines top-level in the dimension's space.", "OUT_OF_SCOPE");
        var layer = (LayerTableRecord)tr.GetObject(((Entity)value).LayerId, OpenMode.ForRead);
        Need(!layer.IsLocked && !layer.IsDependent, "Association sources must be on local unlocked layers.", "LAYER_UNAVAILABLE");
        return (Entity)value;
    }

    /// <summary>The requested bindings resolved and evaluated: exactly one per role of the kind.</summary>
    internal static PointState[] Bindings(DimensionAssociationBinding[]? bindings, string kind, ObjectId space, Database db, Transaction tr, Action cancel)
    {
        var (origin, measured) = Roles(kind);
        Need(bindings is { Length: 2 } && bindings.Select(b => b.Role).OrderBy(r => r).SequenceEqual(new[] { origin, measured }), "Bind exactly the roles xline1 and xline2.", "INVALID_ARGUMENT");
        return bindings!.Select(binding =>
        {
            Need(Snaps.Contains(binding.Snap), "snap must be start, end, mid or center.", "INVALID_ARGUMENT");
            var source = Source(CadStructureWriter.Find(db, binding.Handle), space, db, tr, cancel);
            Point3d at;
            try { at = DimAssoc.Evaluate(source, Mode(binding.Snap)); }
            catch (Teigha.Runtime.Exception error) { throw new DomainException("POINT_SOURCE_UNAVAILABLE", error.Message, false, new { handle = binding.Handle, snap = binding.Snap }); }
            return new PointState(binding.Role, source.ObjectId, binding.Snap, at);
        }).ToArray();
    }

    /// <summary>The dimension's points must already be where the bindings evaluate (within 1e-7).</summary>
    internal static void MatchPoints(Dimension dimension, PointState[] expected)
    {
        var points = XLines(dimension);
        foreach (var point in expected)
            Need(points[Point(point.Role)].DistanceTo(point.Evaluated) <= 1e-7, "The dimension's measured points must be the selected source snaps; association does not move them.", "DIMENSION_SOURCE_POINT_MISMATCH");
    }

    static ObjectId Lookup(Dimension dimension, Transaction tr)
        => dimension.ExtensionDictionary.IsNull || !((DBDictionary)tr.GetObject(dimension.ExtensionDictionary, OpenMode.ForRead)).Contains(DimAssoc.DictionaryKey)
            ? ObjectId.Null : ((DBDictionary)tr.GetObject(dimension.ExtensionDictionary, OpenMode.ForRead)).GetAt(DimAssoc.DictionaryKey);

    /// <summary>Reads the dimension's state; association, when given, is read instead of the one the dimension holds (detach reads the removed one).</summary>
    internal static Snapshot Capture(Dimension dimension, Database db, Transaction tr, Action cancel, ObjectId association)
    {
        cancel();
        var kind = dimension is AlignedDimension ? "aligned" : dimension is RotatedDimension ? "rotated" : dimension.GetType().Name;
        var id = association.IsNull ? Lookup(dimension, tr) : association;
        var assoc = id.IsNull ? null : tr.GetObject(id, OpenMode.ForRead, true) as DimAssoc;
        var points = assoc is null ? [] : new[] { "xline1", "xline2" }.Select(role => (role, r: assoc.GetPointRef(Point(role)))).Where(p => p.r is not null).Select(p =>
        {
            var source = p.r!.Value.Source;
            var at = source.IsValid && !source.IsErased ? DimAssoc.Evaluate((Entity)tr.GetObject(source, OpenMode.ForRead), p.r.Value.Snap) : new Point3d(double.NaN, double.NaN, double.NaN);
            return new PointState(p.role, source, Snap(p.r.Value.Snap), at);
        }).ToArray();
        var xlines = Supported(dimension.GetType()) ? XLines(dimension) : [];
        var definition = Wire.Element(new
        {
            kind, style = Id(dimension.DimensionStyle), text = dimension.DimensionText, normal = NativeOwnedMetadata.Value(dimension.Normal),
            dim_line = NativeOwnedMetadata.Value((dimension as AlignedDimension)?.DimLinePoint ?? (dimension as RotatedDimension)?.DimLinePoint),
            rotation = (dimension as RotatedDimension)?.Rotation, xlines = xlines.Select(p => NativeOwnedMetadata.Value(p)).ToArray(),
        });
        // The extension dictionary's entries other than the association (none when it has no dictionary), its fields and XData.
        var entries = dimension.ExtensionDictionary.IsNull ? [] : ((DBDictionary)tr.GetObject(dimension.ExtensionDictionary, OpenMode.ForRead)).Cast<DBDictionaryEntry>()
            .Where(entry => entry.Key != DimAssoc.DictionaryKey).Select(entry => new { key = entry.Key, handle = Id(entry.Value) }).ToArray();
        using var xdata = dimension.XData;
        var metadata = Wire.Element(new { entries, dimension.HasFields, xdata = xdata is null ? null : NativeOwnedMetadata.Buffer(xdata, cancel, _ => { }) });
        var data = new
        {
            handle = Id(id), flags = assoc?.AssocFlags ?? 0,
            points = points.Select(p => new { role = p.Role, source = Id(p.Source), snap = p.Snap, evaluated = NativeOwnedMetadata.Value(p.Evaluated) }).ToArray(),
        };
        var sources = points.Where(p => p.Source.IsValid && !p.Source.IsErased).Select(p => CadHatchEditingReader.CaptureBoundary((Entity)tr.GetObject(p.Source, OpenMode.ForRead), tr, cancel)).ToArray();
        var token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { definition, metadata, data, sources }, Wire.Json)))[..32].ToLowerInvariant();
        return new Snapshot(kind, assoc is null || assoc.IsErased && association.IsNull ? ObjectId.Null : id, assoc?.AssocFlags ?? 0, points, definition, metadata,
            dimension.ExtensionDictionary.IsNull ? [] : [dimension.ExtensionDictionary], data, token);
    }

    /// <summary>Each distinct source once, as snapshotted by CadHatchEditingReader (geometry, properties, reactors).</summary>
    internal static JsonElement SourcesFor(Dimension dimension, PointState[] points, ObjectId association, Database db, Transaction tr, Action cancel)
        => Wire.Element(points.Select(p => p.Source).Distinct().Select(id => CadHatchEditingReader.CaptureBoundary(Source(id, dimension.OwnerId, db, tr, cancel), tr, cancel)).ToArray());

    /// <summary>The snapshot without the association's own reverse link in metadata.reactors.</summary>
    static JsonElement WithoutLink(JsonElement snapshot, string? link)
    {
        var root = snapshot.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        var metadata = root["metadata"].EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        metadata["reactors"] = Wire.Element(metadata["reactors"].EnumerateArray().Where(id => id.GetString() != link).ToArray());
        root["metadata"] = Wire.Element(metadata);
        return Wire.Element(root);
    }

    /// <summary>The sources are unchanged apart from their link to the association.</summary>
    internal static void VerifySources(JsonElement before, JsonElement after, ObjectId association, Transaction tr, Database db, Action cancel)
    {
        cancel();
        var link = Id(association);
        Need(before.GetArrayLength() == after.GetArrayLength() && before.EnumerateArray().Zip(after.EnumerateArray()).All(p => BlockMoveGeometry.SameProperties(WithoutLink(p.First, link), WithoutLink(p.Second, link))),
            "The association changed its source geometry or properties.", "NATIVE_POINT_SOURCE_CHANGED");
    }

    /// <summary>The definition is kept; an update may move the extension-line points to their snaps.</summary>
    internal static void VerifyDefinition(Snapshot before, Snapshot after, bool update)
    {
        JsonElement Without(JsonElement d) => Wire.Element(d.EnumerateObject().Where(p => !update || p.Name != "xlines").ToDictionary(p => p.Name, p => p.Value.Clone()));
        Need(BlockMoveGeometry.SameProperties(Without(before.Definition), Without(after.Definition)), "The dimension's definition changed beyond its associated points.", "NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
    }

    /// <summary>The dimension's other owned metadata is unchanged, in the same extension dictionary, which owns the association.</summary>
    internal static void Retained(JsonElement before, JsonElement after, ObjectId association, Transaction tr, Database db, Action cancel, ObjectId[] containers)
    {
        cancel();
        Need(BlockMoveGeometry.SameProperties(before, after), "The dimension's other owned metadata changed.", "UNSUPPORTED_OWNED_METADATA");
        Need(association.IsNull || containers.Length == 0 || tr.GetObject(association, OpenMode.ForRead, true).OwnerId == containers[0], "The association is not held by the dimension's extension dictionary.", "NATIVE_DIMENSION_ASSOCIATION_MISMATCH");
    }

    /// <summary>Creates the association in the dimension's extension dictionary, binds its points, links the sources and updates the dimension.</summary>
    internal static Posted Post(Dimension dimension, PointState[] points, Database db, Transaction tr, Action cancel)
    {
        dimension.UpgradeOpen();
        dimension.CreateExtensionDictionary();
        var dictionary = (DBDictionary)tr.GetObject(dimension.ExtensionDictionary, OpenMode.ForWrite);
        var assoc = new DimAssoc { DimensionId = dimension.ObjectId };
        var id = dictionary.SetAt(DimAssoc.DictionaryKey, assoc); tr.AddNewlyCreatedDBObject(assoc, true);
        foreach (var point in points)
        {
            cancel();
            assoc.SetPointRef(Point(point.Role), point.Source, Mode(point.Snap));
            tr.GetObject(point.Source, OpenMode.ForWrite).AddPersistentReactor(id);
        }
        var before = ObservePosted(dimension, points, id, tr, "before_update");
        assoc.UpdateDimension();
        return new Posted(id, before, ObservePosted(dimension, points, id, tr, "after_update"));
    }

    /// <summary>Moves the dimension's points to where their sources' snaps are now.</summary>
    internal static void Refresh(Dimension dimension, Snapshot before, Database db, Transaction tr, Action cancel)
    { cancel(); ((DimAssoc)tr.GetObject(before.Association, OpenMode.ForWrite)).UpdateDimension(); }

    /// <summary>Unbinds every point, unlinks the sources and removes the association from the dimension; its points stay where they are.</summary>
    internal static void Detach(Dimension dimension, Snapshot before, Database db, Transaction tr, Action cancel)
    {
        var assoc = (DimAssoc)tr.GetObject(before.Association, OpenMode.ForWrite);
        foreach (var point in before.Points)
        {
            cancel();
            assoc.RemovePointRef(Point(point.Role));
            if (point.Source.IsValid && !point.Source.IsErased) tr.GetObject(point.Source, OpenMode.ForWrite).RemovePersistentReactor(assoc.ObjectId);
        }
        ((DBDictionary)tr.GetObject(dimension.ExtensionDictionary, OpenMode.ForWrite)).Remove(assoc.ObjectId);
        assoc.Erase();
    }

    /// <summary>What the association and the dimension's points look like at a stage, for error details.</summary>
    internal static object ObservePosted(Dimension dimension, PointState[] expected, ObjectId association, Transaction tr, string stage)
    {
        try
        {
            var assoc = association.IsNull ? null : tr.GetObject(association, OpenMode.ForRead, true) as DimAssoc;
            return new { stage, association = SafeId(association), flags = assoc?.AssocFlags, points = XLines(dimension).Select(p => NativeOwnedMetadata.Value(p)).ToArray(), expected = expected.Select(p => new { role = p.Role, evaluated = NativeOwnedMetadata.Value(p.Evaluated) }).ToArray() };
        }
        catch (Exception error) { return new { stage, error = error.GetType().Name }; }
    }
}
