/*
 * Turns the raw JSON arguments of a request into an Arguments object and checks the shared limits
 * and the rules for each operation before anything is read. Bad JSON, out-of-range values, missing
 * required handles and badly formed handles all end as INVALID_ARGUMENT. Read is the general entry
 * point, Parse applies the checks on top of it, and NormalizeHandle gives the single canonical
 * form used to compare handles.
 */
using System.Globalization;
using System.Text.Json;
using NanoCADBridge;

namespace NanoCAD.Contracts;

/// <summary>Reads request arguments and refuses, as INVALID_ARGUMENT, what does not parse or is out of range.</summary>
internal static class Validation
{
    static DomainException Invalid(string message) => new("INVALID_ARGUMENT", message);

    /// <summary>A handle in the one form the bridge emits: uppercase hexadecimal without leading zeros.</summary>
    public static string NormalizeHandle(string handle)
    {
        // Anything longer than 16 characters after trimming is refused even if its value fits, so
        // "00000000000000001A" fails; zero is refused too.
        if (string.IsNullOrWhiteSpace(handle) || handle.Trim().Length > 16 || !ulong.TryParse(handle.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value) || value == 0)
            throw Invalid("A handle must be a non-zero hexadecimal number.");
        // Format "X" gives uppercase without leading zeros, so " 01a " becomes "1A".
        return value.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>Reads one JSON value with the wire options; what does not parse is INVALID_ARGUMENT.</summary>
    public static T Read<T>(JsonElement arguments)
    {
        try
        {
            // Missing or null arguments are read as an empty object, so every field takes its
            // default instead of failing.
            return (arguments.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                ? JsonSerializer.Deserialize<T>("{}", Wire.Json)
                : arguments.Deserialize<T>(Wire.Json)) ?? throw Invalid("Arguments must be an object.");
        }
        catch (JsonException error) { throw Invalid("Malformed arguments: " + error.Message); }
        catch (NotSupportedException error) { throw Invalid("Malformed arguments: " + error.Message); }
    }

    public static Arguments Parse(string operation, JsonElement arguments)
    {
        var args = Read<Arguments>(arguments);
        // The bounds are inclusive, so 1 and 1000 are accepted.
        if (args.PageSize is < 1 or > 1000) throw Invalid("page_size must be between 1 and 1000.");
        if (args.MaxDepth is < 0 or > 64) throw Invalid("max_depth must be between 0 and 64.");
        if (args.MaxNodes is < 1 or > 10000) throw Invalid("max_nodes must be between 1 and 10000.");
        // Each handle is only checked here; the returned arguments keep the handles exactly as
        // they were given.
        if (args.Handles is not null) foreach (var handle in args.Handles) NormalizeHandle(handle);
        // The pattern binds before &&, so this applies only to the listed operations and requires
        // a non-empty handles array for each of them.
        if (operation is "inspect_objects" or "analyze_geometry" or "inspect_solid_topology" or "get_model_variables" or "inspect_sketch_constraints" or "inspect_constraints" or "get_drawing_views" && args.Handles is not { Length: > 0 })
            throw Invalid("handles must name at least one object.");
        if (operation == "inspect_model_history" && args.Handles is null) throw Invalid("handles names the bodies whose history is read.");
        // Duplicates are compared after normalizing, so "1a" and "01A" count as the same object;
        // the check above guarantees Handles is not null here.
        if (operation == "inspect_constraints" && args.Handles!.Select(NormalizeHandle).Distinct().Count() != args.Handles!.Length) throw Invalid("handles names each object once.");
        if (operation == "inspect_solid_topology" && args.Handles!.Length != 1) throw Invalid("inspect_solid_topology reads exactly one handle.");
        if (operation == "inspect_sketch_constraints" && string.IsNullOrEmpty(args.ModelObjectId)) throw Invalid("model_object_id names the sketch to inspect.");
        if (args.GeometryStartIndex < 0 || args.GeometryPageSize is < 1 or > 1000) throw Invalid("geometry_start_index must not be negative and geometry_page_size must be between 1 and 1000.");
        // View handles must already be in canonical form, so "1a" is refused even though it names
        // handle 1A.
        foreach (var view in new[] { args.GeometryViewHandle, args.DrawingViewSourceIdentityHandle })
            if (view is not null && NormalizeHandle(view) != view) throw Invalid("View handles are given as the bridge writes them: uppercase hexadecimal without leading zeros.");
        // get_structure needs a section unless it continues from a cursor.
        if (operation == "get_structure" && args.Cursor is null && args.Section is null) throw Invalid("section is required.");
        if (args.QueryBlock is { Name: null or "" } || args.QueryText is { Contains: null or "" }) throw Invalid("query_block.name and query_text.contains must not be empty.");
        if (args.QueryBounds is { } box && (box.Min is not { Length: 3 } || box.Max is not { Length: 3 } || box.Mode is not ("intersects" or "inside")))
            throw Invalid("query_bounds needs min and max of three numbers and mode intersects or inside.");
        // Parameter ids can only be resolved against a single sketch, so model_sketch_ids must
        // name exactly one.
        if (args.SketchConstraintParameterIds is { Length: > 0 } && args.ModelSketchIds is not { Length: 1 })
            throw Invalid("sketch_constraint_parameter_ids are read within the one sketch model_sketch_ids names.");
        // Leaving read_space out is allowed; only a value that is given has to be model or paper.
        if (args.ReadSpace is not null and not ("model" or "paper")) throw Invalid("read_space must be model or paper.");
        return args;
    }
}
