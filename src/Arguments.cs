/*
 * Holds the arguments the readers take; each is null, false or zero when absent, except the page,
 * depth and node limits, which start at their defaults. FilterKey serializes the operation with
 * the read space, types, layers, the three queries and the section, using the Wire.Json options.
 * Page size, cursors, handles and detail options stay out, so a request that only changes its page
 * size keeps the same key.
 */
using System.Text.Json;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// The arguments of a read request, read from its JSON by System.Text.Json (snake_case names).
/// Validation.Parse fills the defaults and checks the ranges the readers rely on.
/// </summary>
internal sealed class Arguments
{
    public string? BridgeId { get; init; }
    public string? DocumentId { get; init; }
    public string? ExpectedRevision { get; init; }
    public string[]? Handles { get; init; }
    public string[]? DetailSections { get; init; }
    public bool EraseAssessment { get; init; }
    public bool IncludeView { get; init; }
    public string? ReadSpace { get; init; }
    public string[]? Types { get; init; }
    public string[]? Layers { get; init; }
    /// <summary>
    /// These queries enter FilterKey in serialized form, so two queries that differ in any
    /// serialized member give different keys.
    /// </summary>
    public CadTargetedRead.BlockQuery? QueryBlock { get; init; }
    public CadTargetedRead.TextQuery? QueryText { get; init; }
    public CadTargetedRead.BoundsQuery? QueryBounds { get; init; }
    public string? Cursor { get; init; }
    /// <summary>
    /// An initializer applies only when the JSON omits the field; an explicit 0 or negative value
    /// replaces it and is what the range checks see.
    /// </summary>
    public int PageSize { get; init; } = 100;
    public string? Section { get; init; }
    public string? Space { get; init; }
    public string? BlockSpace { get; init; }
    public string? BlockName { get; init; }
    public int MaxDepth { get; init; } = 4;
    public int MaxNodes { get; init; } = 500;
    public bool IncludeNativeModelFaces { get; init; }
    public bool IncludeNativeModelEdges { get; init; }
    public bool IncludeVariables { get; init; }
    public bool IncludeDocumentSketches { get; init; }
    public bool IncludeDocumentProfiles { get; init; }
    public bool IncludeDocumentDatumPlanes { get; init; }
    public string? DocumentSketchCursor { get; init; }
    public string? DocumentProfileCursor { get; init; }
    public string? DocumentDatumCursor { get; init; }
    public string[]? ModelSketchIds { get; init; }
    public string[]? ModelProfileIds { get; init; }
    public string[]? ModelProfileElementIds { get; init; }
    public string[]? ModelProfileRegionIds { get; init; }
    public string[]? ModelExtrusionExtentIds { get; init; }
    public string[]? ModelDatumPlaneIds { get; init; }
    public string[]? ModelDatumPlaneRevisionIds { get; init; }
    public string[]? ModelFeatureDeletionIds { get; init; }
    public string[]? SketchGeometryIds { get; init; }
    public string[]? SketchConstraintParameterIds { get; init; }
    public string? GeometryViewHandle { get; init; }
    public int GeometryStartIndex { get; init; }
    public int GeometryPageSize { get; init; } = 200;
    public string? DrawingViewSourceIdentityHandle { get; init; }
    public string? ModelObjectId { get; init; }
    public SketchPlaneSpec? Workplane { get; init; }

    /// <summary>
    /// The operation and every argument that decides which items a page holds, so a cursor only
    /// resumes a snapshot taken with the same filters.
    /// </summary>
    public string FilterKey(string operation) => JsonSerializer.Serialize(new { operation, ReadSpace, Types, Layers, QueryBlock, QueryText, QueryBounds, Section }, Wire.Json);
}
