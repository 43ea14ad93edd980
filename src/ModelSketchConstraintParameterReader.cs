/*
 * For each requested sketch constraint parameter ID, in request order, calls cancel and reads the
 * control through NativeSketchConstraintWriter.ReadControl. Each result is handed to one
 * ModelInventoryBudget and the reads are returned as an array. With no IDs requested, it returns
 * an empty array.
 */
using System.Runtime.CompilerServices;
using Multicad; using Multicad.DatabaseServices.Constraints; using Multicad.Geometry; using NanoCAD.Contracts; using Teigha.DatabaseServices;
namespace NanoCADBridge;
internal static class ModelSketchConstraintParameterReader {
    [MethodImpl(MethodImplOptions.NoInlining)] internal static ModelSketchConstraintParameterRead[] Read(Arguments args, DocumentState state, Teigha.DatabaseServices.Transaction tx, Action cancel) { var reads = new List<ModelSketchConstraintParameterRead>(); var budget = new ModelInventoryBudget(cancel); foreach (var requested in args.SketchConstraintParameterIds ?? Array.Empty<string>()) { cancel(); var read = NativeSketchConstraintWriter.ReadControl(args, state, tx, requested, cancel); budget.Add(read); reads.Add(read); } return reads.ToArray(); }
}
