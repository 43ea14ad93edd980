/*
 * Transforms of annotations: text, multiline text, tolerance frames, tables and dimensions move,
 * rotate and scale with their anchor, and their generated graphics are rebuilt afterwards.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadAnnotationTransformEditor
{
    /// <summary>Annotation types whose generated graphics follow a transform; dimensions are CadNativeDimensionBinding's.</summary>
    internal static bool Supported(Type type) => type == typeof(DBText) || type == typeof(MText) || type == typeof(FeatureControlFrame) || type == typeof(Table);

    /// <summary>Edits that change an entity's placement.</summary>
    internal static bool Placement(EditSpec edit) => edit is MoveSpec or RotateSpec or ScaleSpec or Mirror2dSpec;

    /// <summary>Transforms any entity, rebuilding a dimension's or table's generated block afterwards.</summary>
    internal static void Transform(Entity entity, Matrix3d frame)
    {
        entity.TransformBy(frame);
        if (entity is Dimension dimension) dimension.RecomputeDimensionBlock(true);
        if (entity is Table table) table.RecomputeTableBlock(true);
    }
}
