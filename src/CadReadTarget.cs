using System.Globalization;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>
/// Resolves one requested handle to a top-level entity of Model space or a paper layout, as
/// inspect_objects does: OBJECT_NOT_FOUND for an unknown handle, OBJECT_ERASED for an erased one,
/// OUT_OF_SCOPE for an object that is no entity or is nested in a block.
/// </summary>
internal static class CadReadTarget
{
    public static (Entity entity, EntitySummary summary) Resolve(string raw, DocumentState state, Transaction transaction, ObjectId modelId, string instance)
    {
        var handle = Validation.NormalizeHandle(raw);
        var rawHandle = (long)ulong.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (!state.Document.Database.TryGetObjectId(new Handle(rawHandle), out var id) || id.IsNull || !id.IsValid)
            throw new DomainException("OBJECT_NOT_FOUND", "Handle was not found in this document.", false, new { handle });
        if (id.IsErased || id.IsEffectivelyErased) throw new DomainException("OBJECT_ERASED", "The entity has been erased.", false, new { handle });
        if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity) throw new DomainException("OUT_OF_SCOPE", "The handle does not identify an entity.", false, new { handle });
        var topLevel = entity.OwnerId == modelId || (transaction.GetObject(entity.OwnerId, OpenMode.ForRead) as BlockTableRecord)?.IsLayout == true;
        var summary = EntityAdapter.Summary(entity, modelId, instance, state.Id, topLevel);
        if (!topLevel) throw new DomainException("OUT_OF_SCOPE", "Only top-level Model or paper-layout entities can be read; nested block content uses inspect_block.", false, new { summary });
        return (entity, summary);
    }

    /// <summary>Fails with RESPONSE_LIMIT_EXCEEDED when the result, with 4096 bytes for the envelope, exceeds 245760 bytes.</summary>
    public static T WithinBudget<T>(T result, string advice)
    {
        if (4096 + System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result, Wire.Json).Length > 245760)
            throw new DomainException("RESPONSE_LIMIT_EXCEEDED", "Read exceeds the response budget; " + advice);
        return result;
    }
}
