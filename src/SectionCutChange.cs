using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>
/// The section a cut edit changed: its token now, its regenerated views, and the count and SHA-256
/// of the bodies it processes (scope says what that inventory is).
/// </summary>
internal sealed record SectionCutChange(int index, EntityRef section_ref, string section_id, string token, EntityRef[] view_refs,
    int processing_source_count, string processing_source_digest, string processing_scope);
