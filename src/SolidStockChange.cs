using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A shell or offset of a whole solid: its side and offset, the faces it opened, and the body's geometry before and after.</summary>
internal sealed record SolidStockChange(int index, string kind, EntityRef source, string mode, string side, double offset, string[] subentities, object before, object after, string measurement_basis, string method);
