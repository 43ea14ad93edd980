// Stands in for nanoCAD's managed API (MapiBaseTypes): nanoCAD is not on these machines.
namespace MapiBaseTypes;

/// <summary>Status code of MultiCAD calls that report success as a result value.</summary>
public enum hresult { s_Ok = 0, e_InvalidArg = unchecked((int)0x80070057) }
