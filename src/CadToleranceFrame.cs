/*
 * Feature control frames: created from their native text, and checked after creation and after an
 * edit's commit to hold exactly the text, placement and style they were given. No GD&T standard is
 * applied; the text is kept as supplied.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// Create and VerifyCreated serve new frames; for edits, CaptureCommitted records each changed
/// frame inside the caller's open transaction, and VerifyCommitted later rereads those records in a
/// transaction of its own.
/// </summary>
internal static class CadToleranceFrame
{
    /// <summary>A frame as the edit left it in the open transaction.</summary>
    internal sealed record Capture(ObjectId Id, string Handle, string Text, Point3d Location, Vector3d Direction, ObjectId Style);

    /// <summary>
    /// The error is marked not retryable and carries the frame's handle in its details.
    /// </summary>
    static DomainException Mismatch(string handle) => new("NATIVE_TOLERANCE_MISMATCH", "A feature control frame differs from its requested text, placement or style.", false, new { handle });

    internal static FeatureControlFrame Create(ToleranceSpec spec, ObjectId style)
    {
        // Empty or whitespace text, or any NaN or infinite coordinate or rotation, is refused
        // before an entity is built.
        if (string.IsNullOrWhiteSpace(spec.Text) || !new[] { spec.Position.X, spec.Position.Y, spec.Position.Z, spec.Rotation }.All(double.IsFinite))
            throw new DomainException("INVALID_ARGUMENT", "A tolerance needs text and a finite position and rotation.");
        // Rotation is in radians and becomes the in-plane direction (cos r, sin r, 0) with normal
        // Z; for example, rotation π/2 gives direction (0, 1, 0).
        return new FeatureControlFrame(spec.Text, new Point3d(spec.Position.X, spec.Position.Y, spec.Position.Z), Vector3d.ZAxis,
            new Vector3d(Math.Cos(spec.Rotation), Math.Sin(spec.Rotation), 0)) { DimensionStyle = style };
    }

    internal static void VerifyCreated(FeatureControlFrame frame, ToleranceSpec spec, ObjectId style, Action cancel)
    {
        // Cancellation is checked before any property is read.
        cancel();
        var direction = frame.Direction.GetNormal();
        // Text and style must match exactly, and location within IsEqualTo's default tolerance.
        // The requested angle goes through Atan2(sin r, cos r), which folds it into (-π, π], so a
        // rotation of 2π + 0.1 matches a frame at 0.1 rad.
        if (frame.Text != spec.Text || frame.DimensionStyle != style || !frame.Location.IsEqualTo(new Point3d(spec.Position.X, spec.Position.Y, spec.Position.Z))
            || Math.Abs(Math.Atan2(direction.Y, direction.X) - Math.Atan2(Math.Sin(spec.Rotation), Math.Cos(spec.Rotation))) > 1e-9)
            throw Mismatch(frame.Handle.ToString());
    }

    /// <summary>
    /// One capture is made per change, in input order; any mismatch throws, and no partial array is
    /// returned.
    /// </summary>
    internal static Capture[] CaptureCommitted(ToleranceFrameChange[] changes, Database db, Transaction tr, Action cancel) => changes.Select(change =>
    {
        cancel();
        var id = CadStructureWriter.Find(db, change.target.handle);
        var frame = (FeatureControlFrame)tr.GetObject(id, OpenMode.ForRead);
        // Only the text is checked against the request here; location, direction and style are
        // recorded as found, so VerifyCommitted compares against this in-transaction state.
        if (frame.Text != change.text) throw Mismatch(change.target.handle);
        return new Capture(id, change.target.handle, frame.Text, frame.Location, frame.Direction, frame.DimensionStyle);
    }).ToArray();

    internal static void VerifyCommitted(Capture[] captures, Database db, Action cancel)
    {
        // This read-only transaction is disposed at the end without a commit.
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var capture in captures)
        {
            cancel();
            // A frame that is erased or is no longer a frame fails. Direction is compared as a
            // vector with IsEqualTo, so a change in its length also counts as a mismatch.
            if (capture.Id.IsErased || tr.GetObject(capture.Id, OpenMode.ForRead) is not FeatureControlFrame frame || frame.Text != capture.Text
                || !frame.Location.IsEqualTo(capture.Location) || !frame.Direction.IsEqualTo(capture.Direction) || frame.DimensionStyle != capture.Style)
                throw Mismatch(capture.Handle);
        }
    }
}
