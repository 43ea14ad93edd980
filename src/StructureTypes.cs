/*
 * Plain records that structure reads return, with no behaviour of their own. A get_structure
 * section comes back as a StructurePage of StructureRecord items, and inspect_block as a
 * NodeResult whose BlockNode entries may nest an InsertInfo, which carries its BlockInfo
 * definition and an AttributeInfo list, each attribute with its LayerInfo and TextStyleInfo.
 */
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>One record of a get_structure section.</summary>
internal sealed record StructureRecord(EntityRef @ref, string section, string name, object properties);
internal sealed record StructurePage(string section, StructureRecord[] items, int total_count, int returned_count, bool complete, string? next_cursor);

internal sealed record BlockInfo(EntityRef @ref, string name, bool is_layout, bool is_anonymous, bool is_dynamic, bool is_xref, bool is_overlay, bool is_dependent, double[] origin, string units, string? path);
internal sealed record LayerInfo(string name, string handle);
internal sealed record TextStyleInfo(EntityRef @ref, string name, double width_factor, double oblique, string horizontal_mode, string vertical_mode, double[] alignment_point);
internal sealed record AttributeInfo(EntityRef @ref, string tag, string text, double[] position, double height, double rotation, bool invisible, bool constant, string coordinate_system, double[] parent_transform, LayerInfo layer, object stored_properties, TextStyleInfo style, object? mtext);
internal sealed record InsertInfo(BlockInfo definition, double[] position, double[] normal, double[] scale, double rotation, double[] block_transform, double[] composed_transform, AttributeInfo[] attributes, bool is_dynamic, string expansion, object stored_properties);
/// <summary>
/// The detail, reference and attribute fields are each nullable, so a node carries only the parts
/// that apply to its entity.
/// </summary>
internal sealed record BlockNode(string[] path, EntitySummary summary, double[] parent_transform, EntityDetail? detail, InsertInfo? reference, AttributeInfo? attribute);
/// <summary>inspect_block: the root block, its scope and the depth-first tree of its entities.</summary>
internal sealed record NodeResult(BlockInfo root, string scope, string scope_id, int max_depth, int max_nodes, string[] warnings, BlockNode[] nodes);
