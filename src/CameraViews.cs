/*
 * Checks raw camera values and wraps them in a CameraView, refusing them with VIEW_UNAVAILABLE
 * when they do not form a usable camera.
 */
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Builds CameraView values, refusing what is not a finite, non-degenerate camera.</summary>
internal static class CameraViews
{
    public static CameraView Create(string bridge, string document, string revision, int viewport, string? viewportHandle, double[] target, double[] direction, double[] center,
        double width, double height, double twist, double frontClip, double backClip, string renderMode, string? visualStyle)
    {
        // Every array component and the five scalars must be finite, width and height must be
        // positive, and an all-zero direction fails. Array lengths are not checked.
        if (!target.Concat(direction).Concat(center).Append(width).Append(height).Append(twist).Append(frontClip).Append(backClip).All(double.IsFinite) || width <= 0 || height <= 0
            || Math.Sqrt(direction.Sum(v => v * v)) == 0)
            throw new DomainException("VIEW_UNAVAILABLE", "The active view has no finite, non-degenerate camera.");
        // The arrays are passed on as given.
        return new CameraView(bridge, document, revision, viewport, viewportHandle, target, direction, center, width, height, twist, frontClip, backClip, renderMode, visualStyle);
    }
}
