// Stands in for nanoCAD's managed API (Teigha.Colors): nanoCAD is not on these machines.
namespace Teigha.Colors;

/// <summary>
/// The enumeration here stops at five methods, whereas the library's also has ByPen, Foreground,
/// LayerOff and LayerFrozen between ByAci and None.
/// </summary>
public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, None = 0xC8 }

public sealed class Color : IDisposable, IEquatable<Color>
{
    Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b; }
    public static Color FromColorIndex(ColorMethod method, short index) => new(method, method switch { ColorMethod.ByLayer => 256, ColorMethod.ByBlock => 0, _ => index }, 0, 0, 0);
    public static Color FromRgb(byte r, byte g, byte b) => new(ColorMethod.ByColor, -1, r, g, b);
    public ColorMethod ColorMethod { get; }
    public short ColorIndex { get; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
    public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
    public bool IsByAci => ColorMethod == ColorMethod.ByAci;
    public bool IsByColor => ColorMethod == ColorMethod.ByColor;
    public void Dispose() { }
    public bool Equals(Color? o) => o is not null && ColorMethod == o.ColorMethod && ColorIndex == o.ColorIndex && Red == o.Red && Green == o.Green && Blue == o.Blue;
    public override bool Equals(object? o) => Equals(o as Color);
    public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);
    public override string ToString() => IsByColor ? $"{Red},{Green},{Blue}" : ColorMethod is ColorMethod.ByAci ? ColorIndex.ToString() : ColorMethod.ToString();
}

public enum TransparencyMethod { ByLayer, ByBlock, ByAlpha, ErrorValue }

public readonly struct Transparency : IEquatable<Transparency>
{
    public Transparency(byte alpha) { Alpha = alpha; TransparencyMethod = TransparencyMethod.ByAlpha; }
    public Transparency(TransparencyMethod method) { Alpha = 255; TransparencyMethod = method; }
    public byte Alpha { get; }
    public TransparencyMethod TransparencyMethod { get; }
    public bool IsByAlpha => TransparencyMethod == TransparencyMethod.ByAlpha;
    public bool IsByBlock => TransparencyMethod == TransparencyMethod.ByBlock;
    public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
    public bool Equals(Transparency o) => Alpha == o.Alpha && TransparencyMethod == o.TransparencyMethod;
    public override bool Equals(object? o) => o is Transparency t && Equals(t);
    public override int GetHashCode() => HashCode.Combine(Alpha, TransparencyMethod);
}
