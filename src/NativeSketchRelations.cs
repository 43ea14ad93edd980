using System.Text.Json;
using Multicad;
using Multicad.DatabaseServices.Constraints;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A sketch's relations as a baseline, and which relations of a later observation carry prior ones.</summary>
internal static class NativeSketchRelations
{
    /// <summary>The relations (as NativeSketchConstraintState.Relations) and whether every one binds only the inputs it was taken with.</summary>
    internal sealed record Baseline(JsonElement Relations, bool Complete);

    static IEnumerable<JsonElement> Rows(JsonElement relations) => relations.GetProperty("constraints").EnumerateArray();
    static IEnumerable<JsonElement> Refs(JsonElement row) =>
        new[] { "first", "second", "third" }.Select(name => row.GetProperty(name)).Where(r => r.ValueKind == JsonValueKind.Object);
    /// <summary>What a relation binds and holds, without its id: type, references and value.</summary>
    static string Fingerprint(JsonElement row) => string.Join("|", new[] { "type", "first", "second", "third", "value" }.Select(name => row.GetProperty(name).GetRawText()));

    internal static Baseline Capture(Constraint2dManager manager, NativeSketchMembers.Snapshot inputs, Action cancel, List<McObjectId> keys) =>
        Capture(NativeSketchConstraintState.Relations(manager, cancel, inputs, keys), inputs, cancel);

    internal static Baseline Capture(JsonElement relations, NativeSketchMembers.Snapshot inputs, Action cancel)
    {
        var ids = inputs.Members.Select(m => m.ObjectId).Concat(inputs.Construction.Select(m => m.Id)).Select(id => id.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new(relations, Rows(relations).All(row => { cancel(); return Refs(row).All(r => ids.Contains(r.GetProperty("object_id").GetString()!)); }));
    }

    /// <summary>
    /// The ids of current relations that carry a prior one (same type, references and value), each
    /// matched once. The current relations must bind only the inputs; with all, every prior relation
    /// must be carried.
    /// </summary>
    internal static IEnumerable<string> Retained(Baseline prior, JsonElement current, NativeSketchMembers.Snapshot inputs, Action cancel, bool all)
    {
        NativeSketchMembers.Need(Capture(current, inputs, cancel).Complete, "CONSTRAINT_BASELINE_CHANGED", "A current relation binds objects outside the sketch inputs.");
        var rows = Rows(current).ToList();
        var result = new List<string>();
        foreach (var row in Rows(prior.Relations))
        {
            cancel();
            var index = rows.FindIndex(r => Fingerprint(r) == Fingerprint(row));
            NativeSketchMembers.Need(index >= 0 || !all, "CONSTRAINT_BASELINE_CHANGED", "A relation of the baseline is gone.");
            if (index < 0) continue;
            result.Add(rows[index].GetProperty("id").GetString()!);
            rows.RemoveAt(index);
        }
        return result;
    }
}
