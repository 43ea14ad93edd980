using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge;

/// <summary>Section definitions as observed, and the checks section-view edits share.</summary>
internal static class SectionViewState
{
    internal static void Need([DoesNotReturnIf(false)] bool ok, string message, string code) { if (!ok) throw new DomainException(code, message); }
    internal static bool Same(JsonElement a, JsonElement b) => ModelParameterSnapshot.Equivalent(a, b);
    internal static double[] Coordinates(Point3d p) => [p.X, p.Y, p.Z];
    internal static double[] Coordinates(Vector3d v) => [v.X, v.Y, v.Z];

    /// <summary>The section's stored cut, directions and state, and the bodies it processes (read in the active drawing).</summary>
    internal static object Read(Section section, Action cancel)
    {
        cancel();
        var db = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database
            ?? throw new DomainException("DOCUMENT_CONTEXT_MISMATCH", "No active drawing holds the section.");
        List<Multicad.McObjectId> processed;
        using (var tx = db.TransactionManager.StartTransaction()) processed = SectionSourceSelection357.Processed(section, db, tx, cancel);
        return new
        {
            mc_id = section.ID.ToString(), name = section.Name,
            state = section.State switch { Section.StateType.kPlane => "Plane", Section.StateType.kBoundary => "Boundary", _ => "Volume" },
            live_section_enabled = section.LiveSectionEnabled, vertices = section.Vertices.Select(Coordinates).ToArray(),
            viewing_direction = Coordinates(section.ViewingDirection), vertical_direction = Coordinates(section.VerticalDirection),
            source_selection = section.GetSourceObjects() is null ? "all_model_bodies" : "selected_bodies",
            top_source_ids = processed.Select(id => id.ToString()).ToArray()
        };
    }
}
