namespace NanoCAD.Contracts;

/// <summary>The camera of the active view: what it looks at, from where, and how much of the drawing it shows.</summary>
public sealed record CameraView(string bridge_id, string document_id, string revision, int viewport_number, string? viewport_handle,
    double[] target_wcs, double[] direction_wcs, double[] center_view, double width, double height, double twist,
    double front_clip, double back_clip, string render_mode, string? visual_style_handle);
