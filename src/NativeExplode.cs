namespace NanoCADBridge;

/// <summary>native_explode: replaces each block reference, array or polyline with the entities it is made of.</summary>
internal sealed class NativeExplode : EditSpec;
