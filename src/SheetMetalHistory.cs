/*
 * Describes a sheet metal feature node by its profile, its extrusion mode and the IDs of its
 * distance, thickness and radius variables, without reading the variable values. A node that does
 * not expose ISmSolid yields null rather than an error.
 */
using System.Runtime.CompilerServices;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
namespace NanoCADBridge;

/// <summary>Reads the public Sheet Metal interface projected by its exact feature node.</summary>
internal static class SheetMetalHistory
{
    public static object? Read(McObjectId nodeId, McObjectId bodyId)
    {
        var opened = nodeId.GetObject();
        if (opened is not ISmSolid sheet) return null;
        // Three identities must agree: the opened object, the feature entity it reports, and its
        // solid compared with the caller's body.
        if (opened.ID != nodeId || sheet.FeatureEnt.ID != nodeId || sheet.Solid.ID != bodyId)
            throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Sheet metal interface does not match the requested feature and body.");
        return new { kind = "sheet_solid", profile_id = Id(sheet.ProfileID), extrusion_type = sheet.ExtrusionType.ToString(), reversed_direction = sheet.IsReversedDirection,
            distance1_variable_id = Id(sheet.Dist1VarID), distance2_variable_id = Id(sheet.Dist2VarID), thickness_variable_id = Id(sheet.ThicknessVarID),
            radius_variable_id = Id(sheet.RadiusVarID), value_source = "get_model_variables in the same context; variable role depends on profile and extrusion mode" };
    }
    /// <summary>
    /// Null IDs map to null.
    /// </summary>
    internal static string? Id(McObjectId id) => id.IsNull ? null : id.ToString();
}
