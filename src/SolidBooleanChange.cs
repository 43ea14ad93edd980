using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>A boolean of solids an edit ran.</summary>
internal sealed record SolidBooleanChange(int index, EntityRef target, EntityRef[] tools, string operation);
