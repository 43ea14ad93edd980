namespace NanoCADBridge;

/// <summary>
/// A work plane (datum): its host body (null for a document construction plane), status, how it is
/// defined and from what, its parameter variable, its plane in WCS, and a token over all of these.
/// </summary>
internal sealed record ModelDatumPlaneRead(string datum_id, string? host_solid_id, string? body_handle, string? name, string status, bool suppressed,
    bool beyond_end_of_part, string definition_type, string[] definition_ids, string? parameter_variable_id, double[] origin, double[] x_axis, double[] y_axis,
    double[] normal, string datum_token);
