namespace NanoCAD.Contracts;

/// <summary>Names one object: the bridge lifetime, the document and the object's handle.</summary>
public sealed record EntityRef(string bridge_id, string document_id, string handle);
