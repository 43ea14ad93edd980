using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>The edges of a closed polycurve profile: a line where the bulge is 0, an arc elsewhere.</summary>
internal static class ModelPolycurve
{
    internal static SketchConstraintCurve[] Curves(ModelProfileSpec profile, Action cancel)
    {
        var v = profile.Vertices;
        var bulges = profile.Bulges ?? new double[v.Length];
        if (bulges.Length != v.Length || !bulges.All(double.IsFinite))
            throw new DomainException("INVALID_ARGUMENT", "A polycurve profile needs one finite bulge per vertex.", false, new { field = "profile.bulges" });
        return v.Select((start, i) =>
        {
            cancel();
            return new SketchConstraintCurve(i.ToString(), bulges[i] == 0 ? "line" : "arc", start, v[(i + 1) % v.Length]) { Bulge = bulges[i] };
        }).ToArray();
    }

    /// <summary>The point halfway along the curve: the chord's midpoint moved off the chord by the sagitta, bulge times half the chord, to the right of start to end for a positive bulge.</summary>
    internal static Point2 Midpoint(SketchConstraintCurve curve)
    {
        var (a, b) = (curve.Start, curve.End);
        return new((a.X + b.X) / 2 + (b.Y - a.Y) * curve.Bulge / 2, (a.Y + b.Y) / 2 - (b.X - a.X) * curve.Bulge / 2);
    }
}
