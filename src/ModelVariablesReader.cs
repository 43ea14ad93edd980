/*
 * Checks that the requested handle names a live entity in the given model-space block, then reads
 * that body's design variables through MultiCAD and builds one row per variable. Each variable's
 * unit and owner are found by observing its host object: shell, hole, taper, sketch-dimension,
 * rotate, revolve and circular-pattern hosts are each checked differently. Per-host observations
 * are cached in dictionaries so each host is inspected once, however many variables it owns. Every
 * loop step polls cancellation, and failures are raised as DomainException with a code.
 */
using NanoCAD.Contracts;
using Multicad.DatabaseServices.DocumentVariables;
using Multicad.Mc3D;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Teigha.DatabaseServices;

namespace NanoCADBridge;
internal static class ModelVariablesReader
{
    public static object Read(Arguments args, DocumentState state, Transaction transaction, ObjectId modelId, string instance,
        CancellationToken cancellationToken, System.Action? cancel = null)
    {
        // MultiCAD must already be loaded in the process; this only checks and never loads it.
        var namedAssemblies=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetName().Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if(!namedAssemblies.Contains("mapimgd")||!namedAssemblies.Contains("MapiBaseTypes"))
            throw new DomainException("CAPABILITY_UNAVAILABLE","MultiCAD runtime is not already loaded.");
        // Only the first handle is used, parsed as hex, so "1A" gives 26; values above
        // long.MaxValue wrap to negative through the ulong cast instead of failing.
        var handle=(long)ulong.Parse(args.Handles[0],System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture);
        if(!state.Document.Database.TryGetObjectId(new Handle(handle),out var id)||id.IsNull||!id.IsValid)
            throw new DomainException("OBJECT_NOT_FOUND","The variable source body was not found.");
        if(id.IsErased||id.IsEffectivelyErased)throw new DomainException("OBJECT_ERASED","The variable source body was erased.");
        // Comparing OwnerId with modelId rejects entities nested in blocks or owned by other
        // spaces, not just wrong types.
        if(transaction.GetObject(id,OpenMode.ForRead) is not Entity owned||owned.OwnerId!=modelId)
            throw new DomainException("OUT_OF_SCOPE","Variable source must be a top-level Model Space body.");
        var source=new EntityRef(instance,state.Id,args.Handles[0]);
        return ReadMultiCad(state,handle,source,cancellationToken,cancel);
    }
    /// <summary>
    /// MultiCAD types are referenced only from this separate, non-inlined method, so they are
    /// resolved when it is called, after the assembly check in Read.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static object ReadMultiCad(DocumentState state,long handle,EntityRef source,CancellationToken cancellationToken,System.Action? cancel)
    {
        // The optional callback runs on every poll, before the token check, so anything it does to
        // the token is seen by that same check.
        void Cancel(){cancel?.Invoke();cancellationToken.ThrowIfCancellationRequested();}
        var document=Multicad.DatabaseServices.McDocument.ActiveDocument;
        // Unnamed drawings are rejected outright; named ones must resolve to the same full path,
        // ignoring case.
        if(document==null||!state.Document.IsNamedDrawing||!string.Equals(Path.GetFullPath(document.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase))
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH","MultiCAD active document does not match the requested named DWG.");
        var requested=Multicad.McObjectId.FromHandle(handle,document.ID);
        var body=requested.GetObjectOfType<Mc3dSolid>();
        if(body==null)throw new DomainException("UNSUPPORTED_ENTITY_TYPE","Variable source is not a Mc3dSolid.");
        // Guards against MultiCAD resolving the handle to some other object of the right type.
        if(body.ID!=requested)throw new DomainException("OBJECT_IDENTITY_MISMATCH","MultiCAD returned a different body identity.");
        var docOfBody=body.DbEntity.Document;if(docOfBody==null)
            throw new DomainException("DOCUMENT_CONTEXT_MISMATCH","The body owner document is unavailable.");
        // The manager is disposed when the method returns, including when it throws.
        using var manager = docOfBody.GetDocumentVariablesManager(Multicad.DatabaseServices.Constraints.Constraint2dNetType.eSketch);
        if(manager==null)throw new DomainException("CAPABILITY_UNAVAILABLE","The MCS variables manager is unavailable.");
        var ids=manager.GetAllVariables();Cancel();
        // A null inventory is an error, while an empty list yields an empty variables array.
        if(ids==null)throw new DomainException("VARIABLES_UNAVAILABLE","The SDK did not return a variable inventory; no empty-inventory claim is made.");
        var variables=new List<object>();
        // The budget is given every row and issue, and it is handed Cancel.
        var budget=new ModelInventoryBudget(Cancel);
        var sketchUnits=new Dictionary<Multicad.McObjectId,IReadOnlyDictionary<Multicad.McObjectId,ModelSketchParameter.UnitBinding>>();
        var bindings=new Dictionary<Multicad.McObjectId,Dictionary<Multicad.McObjectId,(string Role,string Unit,double Value)>>();
        var observations=new List<object>();
        foreach(var variableId in ids)
        {
            Cancel();
            var info=manager.GetVariableInfo(variableId);
            if(info==null)throw new DomainException("VARIABLES_UNAVAILABLE","Variable metadata is unavailable.");
            // When hasValue is false, value is not reported; non-finite values fail only when
            // present.
            var hasValue=manager.GetVariableValue(variableId,out var value);if (hasValue && !double.IsFinite(value))throw new DomainException("INVALID_GEOMETRY","Variable value is non-finite.");
            var hostId=manager.GetVariableHostObjectId(variableId);var unit="native_variable_units";
            // Null hosts are skipped. An entry is always stored, even an empty one after a failed
            // observation, so a host is never re-observed.
            if(!hostId.IsNull&&!bindings.ContainsKey(hostId))
            {
                var observed=new Dictionary<Multicad.McObjectId,(string,string,double)>();
                try
                {
                    var shell=hostId.GetObjectOfType<ThicknessFeature>();
                    if(shell!=null)foreach(var binding in ModelShellParameter.Observe(shell,Cancel))observed.Add(binding.Variable,(binding.Role,binding.Unit,binding.Value));
                    else{var hole=hostId.GetObjectOfType<HoleFeature>();if(hole!=null)foreach(var binding in ModelHoleParameter.Observe(hole,Cancel))observed.Add(binding.Variable,(binding.Role,binding.Unit,binding.Value));}
                }
                catch(DomainException ex){var issue=new{host_object_id=hostId.ToString(),code=ex.Error.code,reason=ex.Message};budget.Add(issue);observations.Add(issue);}
                bindings.Add(hostId,observed);
            }
            // A feature binding is kept only if the variable has a value and the observed value is
            // Near it, so mismatched observations are dropped rather than trusted.
            var featureBinding=bindings.TryGetValue(hostId,out var byVariable)&&byVariable.TryGetValue(variableId,out var observedBinding)&&hasValue&&ModelParameterSnapshot.Near(observedBinding.Value,value)?observedBinding:default((string Role,string Unit,double Value)?);
            // This note is added once per shell-thickness variable, not once per host.
            if(featureBinding?.Role=="shell_thickness")
            {
                var issue = new{host_object_id=hostId.ToString(),code="SHELL_NAMED_FORMULA_UNAVAILABLE",reason="Native Shell thickness formulas that reference named variables did not persist after meaningful value changes. Literal Shell thickness editing remains available."};
                budget.Add(issue);observations.Add(issue);
            }
            var taperBinding=hostId.IsNull?null:ModelTaperParameter.Observe(hostId,variableId,docOfBody,Cancel);
            // A matching taper observation replaces any shell or hole binding and always reports
            // degrees.
            if(taperBinding!=null&&hasValue&&ModelParameterSnapshot.Near(taperBinding.Degrees,value))featureBinding=(taperBinding.Role,"degrees",taperBinding.Degrees);
            ModelSketchParameter.UnitBinding? sketchBinding = null;
            // The type text is split on commas so combined flag-style names such as "X,
            // Dim2DConstraint" still match.
            if(info.Type.ToString().Split(',',StringSplitOptions.TrimEntries).Contains("Dim2DConstraint"))
            {
                // Sketch units are read once per host id, a null host included, and reused for its
                // other dimensions.
                if(!sketchUnits.TryGetValue(hostId,out var units))
                {
                    units=ModelSketchParameter.ReadUnits(body,hostId,Cancel);
                    sketchUnits.Add(hostId,units);
                }
                units.TryGetValue(variableId,out sketchBinding);
            }
            var assocRotate=hostId.IsNull?null:hostId.GetObjectOfType<AssocRotateFeature>();
            var isAssocRotateAngle=assocRotate!=null&&new[]{assocRotate.RotateXParamVarID,assocRotate.RotateYParamVarID,assocRotate.RotateZParamVarID}.Contains(variableId);
            // Units are chosen in priority order: sketch dimension, feature binding, rotate angle,
            // then angular. Millimeters is reported only when the drawing's Insunits is
            // Millimeters, otherwise native_variable_units; for example a hole binding in
            // Millimeters in an inch drawing becomes native_variable_units.
            if(sketchBinding!=null)unit = state.Document.Database.Insunits==UnitsValue.Millimeters?"Millimeters":"native_variable_units";
            else if(featureBinding!=null)unit=featureBinding.Value.Unit=="Millimeters"&&state.Document.Database.Insunits!=UnitsValue.Millimeters?"native_variable_units":featureBinding.Value.Unit;
            else if(isAssocRotateAngle)unit="degrees";
            else if(manager.IsAngularValue(variableId)){var rv=hostId.IsNull?null:hostId.GetObjectOfType<RevolveFeature>();var cp=hostId.IsNull?null:hostId.GetObjectOfType<CircularPatternFeature>();unit=rv!=null&&rv.RotationAngleParamVarID==variableId||(cp!=null&&cp.AngleParamVarID==variableId)?"degrees":"native_angular_units_unverified";}
            // owner_kind is sketch_dimension, feature or null, following the same precedence;
            // control_kind uses the sketch kind and falls back to the feature role.
            var row=new{mc_id=variableId.ToString(),name=info.Name,type=info.Type.ToString(),expression=info.Expression,value=hasValue?value:(double?)null,value_available=hasValue,value_unit=unit,host_object_id=ModelVariablesReader.FormatId(hostId),owner_kind=sketchBinding!=null?"sketch_dimension":featureBinding!=null?"feature":null,sketch_id=sketchBinding?.SketchId,constraint_id=sketchBinding?.ConstraintId,control_kind=sketchBinding?.Kind??featureBinding?.Role,downstream_variables=ModelVariablesReader.FormatIds(manager.GetDependentOnVariables(variableId)),downstream_objects=ModelVariablesReader.FormatIds(manager.GetDependentOn3dObjects(variableId))};
            budget.Add(row);variables.Add(row);
        }
        Cancel();
        const string provenance="MCS";
        const string revision="bridge_document_revision";
        const string relationship="source_variable_to_direct_consumers";
        const string observationMode="native_value_without_requested_recalculation_not_solver_validation";
        // The constant labels describe how the result was gathered: native values read without
        // requesting recalculation, and dependencies listed only to direct consumers.
        return new{network=provenance,identity_scope=revision,dependency_direction=relationship,value_scope=observationMode,mc_document_id=docOfBody.ID.ToString(),source_ref=source,variables,parameter_binding_notes=observations};
    }
    internal static string? FormatId(Multicad.McObjectId id)
    {
        // A null id becomes null, not an empty string.
        return id.IsNull ? null : id.ToString();
    }
    internal static string[] FormatIds(List<Multicad.McObjectId>? values)
    {
        // A null list stays null, which keeps unavailable dependencies distinct from an empty
        // array.
        return values is null ? null : values.Select(x => x.ToString()).ToArray();
    }
}
