namespace NanoCAD.Contracts;

/// <summary>The support a part sketch lies on: its kind, id and token, the body and owner document, the sketch frame in WCS and both hosts.</summary>
internal sealed record ModelSketchNativeSupport(string kind, string support_id, string token, string body_id, string owner_id,
    ModelSketchNativeSupport.Frame frame, string? support_host_solid_id, string? sketch_host_solid_id)
{
    internal sealed record Frame(double[] origin, double[] x_axis, double[] y_axis, double[] normal);
}
