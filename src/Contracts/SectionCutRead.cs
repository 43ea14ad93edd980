namespace NanoCAD.Contracts;

/// <summary>A section's current cut as a cut edit starts from: its entity, native id, state token, cut line and directions.</summary>
public sealed record SectionCutRead(EntityRef section_ref, string section_id, string token, string state, double[][] vertices,
    double[] viewing_direction, double[] vertical_direction);
