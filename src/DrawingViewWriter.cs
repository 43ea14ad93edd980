namespace NanoCADBridge;

/// <summary>create_drawing_views: checks the scope and the requested directions, then hands the write to PaperDrawingViewWriter.</summary>
internal static class DrawingViewWriter
{
    /// <summary>Any create_drawing_views; Prepare refuses one mixed with other edits.</summary>
    internal static bool Handles(StructureWriteArguments args) => args.Operations.Any(edit => edit is CreateDrawingViewsEdit);

    internal static void Preflight(StructureWriteArguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel)
    {
        PaperDrawingViewScope.Prepare(args, state, tx, cancel);
        PaperDrawingViewWriter.Placements((CreateDrawingViewsEdit)args.Operations[0]);
    }

    internal static NanoCAD.Contracts.Result Execute(StructureWriteArguments args, DocumentState state, NanoCAD.Ipc.WriteJob job,
        NanoCAD.Contracts.ReadContext context, NanoCAD.Ipc.JsonLog log) => PaperDrawingViewWriter.Execute(args, state, job, context, log);
}
