/*
 * Tracks a sketch's inputs and relations across an operation that may give them new ids. Capture
 * stores the input snapshot and a detached copy of the relation rows beforehand. Resolve runs
 * afterwards and matches each prior input, then each prior relation, to exactly one current
 * counterpart. It fills a case-insensitive prior-to-current id map and a receipt. Relation
 * matching uses the input ids already mapped, so inputs must be resolved first. Inputs, Relations
 * and Spec then rewrite prior data through Map, which passes any unmatched id through unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Multicad.DatabaseServices.Constraints;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// Follows a sketch's inputs and relations across its editor, which may give them new ids: markers
/// taken before, matched after (same id, else same geometry, or same type and mapped references).
/// </summary>
internal static class NativeSketchCorrespondence
{
    internal sealed record Markers(NativeSketchMembers.Snapshot Inputs, JsonElement Relations);
    /// <summary>Prior id → current id of inputs and relations, the current inputs, and the receipt (phase, items).</summary>
    internal sealed record Mapping(Dictionary<string, string> Ids, NativeSketchMembers.Snapshot Current, JsonElement Receipt);

    /// <summary>
    /// Requires a "constraints" array; if the property is missing, GetProperty throws.
    /// </summary>
    static IEnumerable<JsonElement> Rows(JsonElement relations) => relations.GetProperty("constraints").EnumerateArray();
    /// <summary>
    /// A null id stays null, and an id with no counterpart is returned as is, so callers see its
    /// prior value.
    /// </summary>
    static string? Map(Mapping mapping, string? id) => id is not null && mapping.Ids.TryGetValue(id, out var current) ? current : id;

    internal static Markers Capture(NativeSketchMembers.Snapshot inputs, JsonElement relations, Action cancel)
    {
        cancel();
        // Clone detaches the rows from their JsonDocument, so the markers stay readable after the
        // caller disposes that document.
        return new(inputs, relations.Clone());
    }

    internal static Mapping Resolve(Markers markers, NativeSketchMembers.Snapshot current, JsonElement relations, Action cancel, string phase, bool strict, Constraint2dManager manager)
    {
        var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<object>();
        void Add(string kind, string original, string? now)
        {
            // Under strict, an item without exactly one counterpart throws; otherwise it is
            // skipped and keeps its prior id through Map.
            NativeSketchMembers.Need(now is not null || !strict, "SKETCH_CORRESPONDENCE_UNAVAILABLE", $"The {kind} {original} has no unique counterpart after {phase}.");
            // A prior id seen twice keeps its first counterpart and is listed once in the receipt.
            if (now is null || ids.ContainsKey(original)) return;
            ids[original] = now;
            items.Add(new { kind, original_id = original, current_id = now });
        }
        foreach (var member in markers.Inputs.Members)
        {
            cancel();
            // Polyline segments share their element id, so the segment index keeps them apart; a
            // match on the same id is tried first.
            var hits = current.Members.Where(m => m.Segment == member.Segment && m.Id == member.Id).ToArray();
            // The fallback needs an equal Shape record: same kind and identical points and radius,
            // compared exactly, so a curve that moved cannot match this way.
            if (hits.Length == 0) hits = current.Members.Where(m => m.Segment == member.Segment && m.Curve == member.Curve).ToArray();
            // Several hits count the same as none: the input gets no counterpart.
            Add("input", member.Id.ToString(), hits.Length == 1 ? hits[0].Id.ToString() : null);
        }
        // Rows for relations the manager no longer lists are left out; a null list is treated as
        // empty.
        var live = (manager.GetAllConstraints() ?? []).Select(k => k.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = Rows(relations).Where(row => live.Contains(row.GetProperty("id").GetString()!)).ToList();
        // Joins the object ids of the three references with "|", using an empty string for an
        // absent one. With mapped set, prior ids go through the input map, so prior "A|B|" becomes
        // "A2|B2|" and can equal a current row's raw references.
        string Refs(JsonElement row, bool mapped) => string.Join("|", new[] { "first", "second", "third" }.Select(name =>
            row.GetProperty(name) is { ValueKind: JsonValueKind.Object } r && r.GetProperty("object_id").GetString() is { } id ? (mapped ? ids.GetValueOrDefault(id, id) : id) : ""));
        foreach (var row in Rows(markers.Relations))
        {
            cancel();
            var id = row.GetProperty("id").GetString()!;
            var hits = rows.Where(r => r.GetProperty("id").GetString() == id).ToArray();
            if (hits.Length == 0) hits = rows.Where(r => r.GetProperty("type").GetString() == row.GetProperty("type").GetString() && Refs(r, false) == Refs(row, true)).ToArray();
            Add("relation", id, hits.Length == 1 ? hits[0].GetProperty("id").GetString() : null);
        }
        // The receipt lists matched pairs in matching order; unmatched items do not appear.
        return new(ids, current, Wire.Element(new { phase, items }));
    }

    /// <summary>The prior inputs under their current ids.</summary>
    internal static NativeSketchMembers.Snapshot Inputs(NativeSketchMembers.Snapshot inputs, Mapping mapping, Action cancel)
    {
        // Maps the id, then returns the current member that carries it, or the prior id when no
        // current member does; ObjectId goes through the same lookup.
        Multicad.McObjectId Current(Multicad.McObjectId id) =>
            mapping.Current.Members.FirstOrDefault(m => m.Id.ToString() == Map(mapping, id.ToString()))?.Id ?? id;
        return inputs with { Members = [.. inputs.Members.Select(m => { cancel(); return m with { Id = Current(m.Id), ObjectId = Current(m.ObjectId) }; })] };
    }

    /// <summary>The prior relations under their current ids and references.</summary>
    internal static JsonElement Relations(JsonElement relations, Mapping mapping, Action cancel)
    {
        // JsonElement is read-only, so the rows are reparsed into a mutable node tree.
        var node = JsonNode.Parse(relations.GetRawText())!;
        foreach (var row in node["constraints"]!.AsArray())
        {
            cancel();
            // Rewrites the row id and the object_id of each present reference; absent references
            // stay absent.
            row!["id"] = Map(mapping, (string?)row["id"]);
            foreach (var name in new[] { "first", "second", "third" })
                if (row[name] is JsonObject r) r["object_id"] = Map(mapping, (string?)r["object_id"]);
        }
        return JsonSerializer.SerializeToElement(node);
    }

    /// <summary>A requested relation with its members under their current ids.</summary>
    internal static SketchConstraintSpec Spec(SketchConstraintSpec spec, Mapping mapping) =>
        spec with { First = Map(mapping, spec.First)!, Second = Map(mapping, spec.Second), Third = Map(mapping, spec.Third) };
}
