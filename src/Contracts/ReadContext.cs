namespace NanoCAD.Contracts;

/// <summary>Which bridge lifetime and document revision a result was read from, and when.</summary>
public sealed record ReadContext(string bridge_id, string document_id, string revision, string time);
