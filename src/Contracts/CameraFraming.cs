namespace NanoCAD.Contracts;

/// <summary>
/// Fits a view to boxes: in the view plane spanned by the right and up vectors, the smallest frame
/// of the view's aspect that holds every box corner, grown by padding (a fraction of the frame
/// on each side).
/// </summary>
public static class CameraFraming
{
    /// <summary>Target: a WCS point the frame is centred on; Center: the frame's centre in view coordinates about the target.</summary>
    public sealed record Frame(Point3 Target, Point3 Center, double Width, double Height);

    static double Dot(Point3 a, Point3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Frame Calculate(CameraBounds[] boxes, Point3 right, Point3 up, double aspect, double padding)
    {
        if (boxes.Length == 0 || !double.IsFinite(aspect) || aspect <= 0 || !double.IsFinite(padding) || padding < 0)
            throw new DomainException("INVALID_ARGUMENT", "Framing needs at least one box, a positive aspect and a padding of zero or more.");
        var corners = boxes.SelectMany(b => new[] { b.Min.X, b.Max.X }.SelectMany(x => new[] { b.Min.Y, b.Max.Y }.SelectMany(y => new[] { b.Min.Z, b.Max.Z }.Select(z => new Point3(x, y, z))))).ToArray();
        double uMin = corners.Min(c => Dot(c, right)), uMax = corners.Max(c => Dot(c, right)), vMin = corners.Min(c => Dot(c, up)), vMax = corners.Max(c => Dot(c, up));
        double width = Math.Max(uMax - uMin, 1e-9) * (1 + 2 * padding), height = Math.Max(vMax - vMin, 1e-9) * (1 + 2 * padding);
        if (width / height > aspect) height = width / aspect; else width = height * aspect;
        // The centre of the boxes' overall span, moved within the view plane to the frame's centre.
        var mid = new Point3(corners.Average(c => c.X), corners.Average(c => c.Y), corners.Average(c => c.Z));
        double du = (uMin + uMax) / 2 - Dot(mid, right), dv = (vMin + vMax) / 2 - Dot(mid, up);
        var target = new Point3(mid.X + right.X * du + up.X * dv, mid.Y + right.Y * du + up.Y * dv, mid.Z + right.Z * du + up.Z * dv);
        return new Frame(target, new Point3(0, 0, 0), width, height);
    }

    /// <summary>The same frame seen from another target: the frame's centre expressed about it.</summary>
    public static Frame WithTarget(Frame frame, Point3 target, Point3 right, Point3 up)
    {
        var offset = new Point3(frame.Target.X - target.X, frame.Target.Y - target.Y, frame.Target.Z - target.Z);
        return frame with { Target = target, Center = new Point3(Dot(offset, right) + frame.Center.X, Dot(offset, up) + frame.Center.Y, 0) };
    }
}
