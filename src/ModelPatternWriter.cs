/*
 * Circular and rectangular patterns of a body's features. An added pattern repeats healthy source
 * features of the body about a straight axis edge (circular: count over angle_degrees; a full turn
 * spreads the count evenly, a partial one puts the last copy at the angle) or along one or two
 * straight direction edges (rectangular: counts and spacings); the edges come from an edge read
 * whose token must still hold. An edit changes the counts, spacings or angle through the pattern's
 * variables. The part's rebuild repeats the sources' cuts and additions in the body's solid.
 */
using Multicad;
using Multicad.DatabaseServices.Constraints;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using static NanoCADBridge.ModelFeatureEdits;

namespace NanoCADBridge;

internal static class ModelPatternWriter
{
    /// <summary>
    /// Feature is null for an add_ operation, whose Sources and Edges hold the resolved ids; for an
    /// edit it holds the existing pattern and both arrays stay empty.
    /// </summary>
    sealed record Plan(Body Body, ModelPatternEdit Edit, bool Circular, McObjectId[] Sources, McObjectId[] Edges, ArrayFeature? Feature);

    /// <summary>
    /// True when any operation is a pattern edit; Resolve then refuses the request unless that edit
    /// is its only operation.
    /// </summary>
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is ModelPatternEdit);

    static Plan Resolve(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel)
    {
        Need(args.Operations is [ModelPatternEdit], "INVALID_ARGUMENT", "One pattern edit per request.");
        var e = (ModelPatternEdit)args.Operations[0];
        var b = ModelFeatureEdits.Resolve(args, e.ExpectedLastItemId, state, tx, cancel);
        // The operation name alone picks the kind: a _circular_pattern suffix means circular and
        // anything else rectangular, while an add_ prefix below means a new pattern rather than an
        // edit.
        var circular = e.Operation.EndsWith("_circular_pattern");
        // Circular takes exactly one count of at least two and a nonzero angle, so 90 or -360 pass
        // while 0 or 400 fail; rectangular takes one or two counts of at least one, each with a
        // finite positive spacing.
        if (circular) Need(e.Counts is [>= 2] && double.IsFinite(e.AngleDegrees) && e.AngleDegrees != 0 && Math.Abs(e.AngleDegrees) <= 360,
            "INVALID_ARGUMENT", "A circular pattern needs a count of two or more and an angle within ±360 degrees.");
        else Need(e.Counts.Length is 1 or 2 && e.Counts.All(c => c >= 1) && e.Spacings.Length == e.Counts.Length && e.Spacings.All(s => double.IsFinite(s) && s > 0),
            "INVALID_ARGUMENT", "A rectangular pattern needs one count and one positive spacing per direction (one or two).");
        if (!e.Operation.StartsWith("add_"))
        {
            // An edit checks only the numbers and looks FeatureId up as a pattern of the matching
            // kind; sources, edges and the edge token are not read.
            ArrayFeature feature = circular ? Feature<CircularPatternFeature>(b, e.FeatureId, cancel) : Feature<RectangularPatternFeature>(b, e.FeatureId, cancel);
            return new(b, e, circular, [], [], feature);
        }
        var sources = e.SourceFeatureIds.Select(id => Feature<FeatureEntity>(b, id, cancel)).ToArray();
        // Every source must be unsuppressed and report status Ok, and an empty source list is
        // refused.
        Need(sources.Length > 0 && sources.All(s => !s.IsSuppressed && s.Status.ToString() == "Ok"), "INVALID_ARGUMENT", "Pattern sources must be healthy features of this body.");
        var read = ModelEdgeReader.Capture(b.Source, state, args.BridgeId, CancellationToken.None, cancel);
        // The edges are read afresh and their token must equal the one the caller sent, so ids
        // from an older read of a changed body are refused before any edge is looked up.
        Need(read.edge_token == e.EdgeToken, "STALE_TOPOLOGY", "Read current native model edges.");
        // A circular pattern takes one axis edge; a rectangular one takes as many direction edges
        // as it has counts.
        Need(e.EdgeIds.Length == (circular ? 1 : e.Counts.Length), "INVALID_ARGUMENT", "Give one axis edge (circular) or one edge per direction (rectangular).");
        var edges = e.EdgeIds.Select(id =>
        {
            var edge = read.edges.SingleOrDefault(x => x.model_edge_id.Equals(id, StringComparison.OrdinalIgnoreCase));
            Need(edge is not null, "SUBENTITY_NOT_FOUND", "Selected edge is not current.", new { edge_id = id });
            Need(edge.circle is null && edge.curve_type.Contains("line", StringComparison.OrdinalIgnoreCase), "INVALID_ARGUMENT", "Pattern axes and directions are straight edges.", new { edge_id = id });
            // The edge's marker, parsed as an invariant-culture integer, becomes a subentity id on
            // the body's solid for the native call.
            return McObjectId.FromGsMarker(b.Solid.ID, long.Parse(edge.marker, System.Globalization.CultureInfo.InvariantCulture));
        }).ToArray();
        return new(b, e, circular, sources.Select(s => s.ID).ToArray(), edges, null);
    }

    internal static void Preflight(ModifyArguments args, DocumentState state, Transaction tx, Action? cancel = null) => Resolve(args, state, tx, cancel);

    static McObjectId Write(Plan p)
    {
        var e = p.Edit;
        if (p.Feature is null)
        {
            // The native call takes radians, so 90 degrees goes in as about 1.5708. A
            // one-direction rectangular pattern gets a null second edge, count 1 and spacing 0:
            // counts [3] with spacings [10] give three copies 10 apart.
            ArrayFeature? added = p.Circular
                ? p.Body.Solid.AddCircularPatternFeature(p.Sources, new McGeomParam { ID = p.Edges[0] }, e.Counts[0], e.AngleDegrees * Math.PI / 180)
                : p.Body.Solid.AddRectangularPatternFeature(p.Sources, new McGeomParam { ID = p.Edges[0] }, e.Counts[0], e.Spacings[0],
                    p.Edges.Length > 1 ? new McGeomParam { ID = p.Edges[1] } : null, e.Counts.ElementAtOrDefault(1) is > 0 and var y ? y : 1, e.Spacings.ElementAtOrDefault(1));
            Need(added is not null, "MODEL_UPDATE_FAILED", "Native pattern creation failed.");
            added.Name = p.Circular ? "Circular pattern" : "Rectangular pattern";
            ModelViewFollowers.CompleteInsertion(p.Body.Views, added.ID);
            return added.ID;
        }
        using var variables = p.Body.Solid.DbEntity.Document!.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
        // Each value, counts included, goes to its variable as round-trip invariant text, so 4
        // becomes "4"; a rejected expression fails the write.
        void Set(McObjectId variable, double value) => Need(variables.SetVariableExpression(variable, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
            "MODEL_UPDATE_FAILED", "Native pattern rejected a value.");
        if (p.Feature is CircularPatternFeature c) { Set(c.CountParamVarID, e.Counts[0]); Set(c.AngleParamVarID, e.AngleDegrees); }
        else if (p.Feature is RectangularPatternFeature r)
        {
            Set(r.SizeXParamVarID, e.Counts[0]); Set(r.DistancesXParamVarID, e.Spacings[0]);
            // A second direction is written only when the edit carries two counts; otherwise the
            // pattern's existing Y values are left as they are.
            if (e.Counts.Length > 1) { Set(r.SizeYParamVarID, e.Counts[1]); Set(r.DistancesYParamVarID, e.Spacings[1]); }
        }
        return p.Feature.ID;
    }

    static void Verify(Plan p, McObjectId id)
    {
        var e = p.Edit;
        static bool Near(double a, double b) => ModelParameterSnapshot.Near(a, b);
        // The feature is read back: counts must match exactly, and spacings or the angle (compared
        // in radians) must be within ModelParameterSnapshot.Near. After an add, every source must
        // be among the pattern's dependencies; an edit has no Sources, so that test passes.
        Need(id.GetObject() switch
        {
            CircularPatternFeature c => c.Size == e.Counts[0] && Near(c.Angle, e.AngleDegrees * Math.PI / 180),
            RectangularPatternFeature r => r.SizeX == e.Counts[0] && Near(r.DistancesX, e.Spacings[0]) && (e.Counts.Length < 2 || r.SizeY == e.Counts[1] && Near(r.DistancesY, e.Spacings[1])),
            _ => false
        } && p.Sources.All(id.GetObjectOfType<HistoryItem>()!.GetDependsOn(false, false).Contains), "MODEL_UPDATE_FAILED", "Native pattern did not retain its values or sources.");
    }

    internal static Result Execute(ModifyArguments args, DocumentState state, WriteJob job, ReadContext context, JsonLog log)
    {
        Plan? plan = null;
        // Resolve runs first inside Run's transaction and stores the plan that Write, Verify and
        // the receipt callback read afterwards; the receipt reports one pattern change at index 0.
        return Run(args, state, job, context, log, "MODEL_PATTERN_FAILED", "MODEL_PATTERN_CHANGED: Review the repeated features and the drawing views of this body.",
            tx => (plan = Resolve(args, state, tx, job.CheckCancellation)).Body, _ => Write(plan!), (_, id) => Verify(plan!, id),
            (_, id, body) => Receipt(args, body) with { pattern_changes = [new(0, body, id.ToString(), plan!.Circular ? "circular_pattern" : "rectangular_pattern")] });
    }
}
