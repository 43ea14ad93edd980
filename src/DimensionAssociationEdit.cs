using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// associate_dimension, update_dimension_association, detach_dimension_association: one dimension
/// (Handles), the association_token read with it, and for associate the binding of each point.
/// </summary>
[WireType("associate_dimension", "update_dimension_association", "detach_dimension_association")]
internal sealed class DimensionAssociationEdit : EditSpec
{
    public string Action { get; init; } = "";
    public string AssociationToken { get; init; } = "";
    public DimensionAssociationBinding[]? Bindings { get; init; }
}
