/*
 * Validates one requested feature-history edit against a native model body in the active named
 * drawing, writes it through the MultiCAD 3D history API, and proves the stored result before
 * returning a committed receipt. Preflight and Execute send circular-pattern kinds to
 * ModelPatternWriter. Every other kind goes through Resolve, which checks the body, history,
 * topology tokens, profiles, suppression flags and retained drivers inside a read transaction and
 * records them in a Binding. Execute then opens an undo point, creates or edits the feature,
 * rebuilds, and compares history, model-space membership, layer, parameters and bindings against
 * that Binding. Any failure after the native write starts is reported as an unknown outcome rather
 * than as not started.
 */
using System.Globalization;
namespace NanoCADBridge;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.DatabaseServices.Constraints;
using Multicad.Geometry;
using Multicad.Mc3D;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Teigha.DatabaseServices;
/// <summary>
/// Stateless: everything one request needs is carried in the Binding that Resolve returns, so
/// concurrent calls share no fields here.
/// </summary>
internal static class ModelManufacturingWriter {
    /// <summary>
    /// True when any operation is a manufacturing edit, even in a mixed batch; Resolve then rejects
    /// any request that holds more than one operation.
    /// </summary>
    internal static bool Handles(ModifyArguments a) => a.Operations.Any(e=>e is ModelManufacturingEdit);
    /// <summary>
    /// Every validation goes through this throw-on-false helper; DoesNotReturnIf(false) tells the
    /// compiler the condition holds afterwards, so values checked for null here are used later
    /// without further guards.
    /// </summary>
    static void Need([DoesNotReturnIf(false)]bool ok,string code,string message){if(!ok)throw new DomainException(code,message,false);}
    /// <summary>
    /// Compares the native ID's string form with a client string ignoring case, so an ID echoed
    /// back in different letter case still matches.
    /// </summary>
    static bool Same(McObjectId id,string value)=>id.ToString().Equals(value,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// System.Text.Json GetProperty throws when the key is missing, so an incomplete definition
    /// fails as a plain exception (MODEL_MANUFACTURING_FAILED, or unknown once the write has
    /// started) rather than as a DomainException.
    /// </summary>
    static double N(JsonElement d,string k)=>d.GetProperty(k).GetDouble();
    static bool B(JsonElement d,string k)=>d.GetProperty(k).GetBoolean();
    static string S(JsonElement d,string k)=>d.GetProperty(k).GetString()!;
    /// <summary>
    /// Definition angles named *_degrees are converted to radians here: 90 gives π/2 ≈ 1.5708 and
    /// 45 gives ≈ 0.7854.
    /// </summary>
    static double R(JsonElement d,string k)=>N(d,k)*Math.PI/180.0;
    /// <summary>
    /// "XY" and "YZ" map to their global planes; every other string, "ZX" or anything unexpected,
    /// falls through to the ZX plane.
    /// </summary>
    static McObjectId ReferencePlane(string name)=>McDocumentsManager.GetActiveSheet().Get3dHistory().GetGCSElement(name switch{"XY"=>GCSElementType.GtXY,"YZ"=>GCSElementType.GtYZ,_=>GCSElementType.GtZX}).ID;
    static ObjectId Space(Database db,Transaction tx)=>((BlockTable)tx.GetObject(db.BlockTableId,OpenMode.ForRead))[BlockTableRecord.ModelSpace];
    /// <summary>
    /// Snapshot of every entity ID in model space; before/after sets are diffed to prove only the
    /// body (and expected datums) changed membership.
    /// </summary>
    static HashSet<ObjectId> Inventory(Database db,Transaction tx)=>((BlockTableRecord)tx.GetObject(Space(db,tx),OpenMode.ForRead)).Cast<ObjectId>().ToHashSet();
    /// <summary>
    /// Pairs a profile and its owning document with a consumer snapshot taken before the write, so
    /// VerifyRetained can compare its consumers after the write.
    /// </summary>
    sealed record ProfileBinding(Multicad.Mc3D.SketchProfile Profile,McDocument Owner,ModelProfileConsumers.Snapshot Before);
    /// <summary>
    /// Everything Resolve validated, carried into the write and verify phases; Datum and
    /// HoleOffsets stay null unless a mirror datum or numeric hole offsets apply, and Execute may
    /// replace Plane through a with-expression for reference planes.
    /// </summary>
    sealed record Binding(Mc3dSolid Body,ObjectId Source,string Layer,McObjectId[] Contents,ModelViewFollowers.Snapshot Views,McObjectId Feature,McObjectId Face,McObjectId Edge1,McObjectId Edge2,
        McObjectId Plane,McObjectId[] Sources,HashSet<ObjectId> Inventory,HashSet<string> ExternalSources,Dictionary<McObjectId,string> RetainedDriverExpressions,
        ModelDatumPlaneMirror.Binding Datum=null,ModelManufacturingWriter.ProfileBinding[] ProfileConsumers=null,
        Dictionary<McObjectId,bool> Suppression=null,ModelHoleParameter.NumericEdit HoleOffsets=null);
    /// <summary>
    /// Runs only read checks inside the caller's transaction and throws a DomainException at the
    /// first failed rule; both Preflight and Execute call it, so the same rules guard a dry run and
    /// a real write.
    /// </summary>
    static Binding Resolve(ModelManufacturingEdit edit,ModifyArguments args,DocumentState state,Transaction tx,Action cancel=null){
        Need(args.Operations.Length==1,"INVALID_ARGUMENT","One native history operation per request.");
        var db=state.Document.Database;var active=McDocument.ActiveDocument;
        // The current space must be model space, since later ownership and inventory checks
        // compare against the model-space record.
        Need(db.CurrentSpaceId==Space(db,tx),"OUT_OF_SCOPE","Activate Model Space.");
        // The database must be a saved drawing whose full path equals the active MultiCAD
        // document's path (case-insensitive), because handles are turned into MultiCAD IDs through
        // active.ID below.
        Need(state.Document.IsNamedDrawing&&active is not null&&!string.IsNullOrWhiteSpace(active.Path)&&
            string.Equals(Path.GetFullPath(active.Path),Path.GetFullPath(state.Document.Name),StringComparison.OrdinalIgnoreCase),
            "DOCUMENT_CONTEXT_MISMATCH","Use the exact active named drawing.");
        // Single() throws when the edit carries zero or several handles, so exactly one body
        // handle is required.
        var objectId=CadStructureWriter.Find(db,edit.Handles.Single());
        Need(tx.GetObject(objectId,OpenMode.ForRead) is Solid3d,"UNSUPPORTED_ENTITY_TYPE","Select a native model body.");
        var source=(Solid3d)tx.GetObject(objectId,OpenMode.ForRead);
        // The body must sit directly in model space (line above guaranteed current space is model
        // space) and must not be an empty solid.
        Need(source.OwnerId==db.CurrentSpaceId&&!source.IsNull,"OUT_OF_SCOPE","Use a nonempty top-level body.");
        var layer=(LayerTableRecord)tx.GetObject(source.LayerId,OpenMode.ForRead);
        // Locked, off, frozen or xref-dependent layers are refused before any native write.
        Need(!layer.IsLocked&&!layer.IsOff&&!layer.IsFrozen&&!layer.IsDependent,"LAYER_UNAVAILABLE","Body layer is unavailable.");
        // Converts the database handle into a MultiCAD ID in the active document; this ID is the
        // identity used for every later ownership comparison.
        var id=Multicad.McObjectId.FromHandle(objectId.Handle.Value,active.ID);
        var solid=id.GetObjectOfType<Mc3dSolid>();
        // Optimistic concurrency: the body's last history item must still equal the one the client
        // read; any history change since that read fails here with PRECONDITION_FAILED.
        Need(solid is not null&&solid.ID==id&&Same(solid.LastPartItemID,edit.ExpectedLastItemId),"PRECONDITION_FAILED","Body or history anchor changed.");
        // Full history list with the cancel callback passed through; an empty list means the body
        // has no readable native history and the edit is refused.
        var contents=ModelInventoryBudget.History(solid,cancel).ToArray();
        Need(contents.Length!=0,"HISTORY_UNAVAILABLE","Native history is unavailable.");
        var views=ModelViewFollowers.Resolve(solid,contents,cancel,true);
        // Projected datum sources must be healthy; only a set_model_hole edit passes its own
        // feature ID as the third argument, matching the NeedUpdate allowance granted to holes
        // further down.
        var datumSources=ProjectedHistorySources.Read(solid,contents,state,tx,cancel);
        ProjectedHistorySources.Healthy(contents,datumSources,edit.Kind=="set_model_hole"?edit.FeatureId:null);
        // IDs of datum and native path sources, compared as case-insensitive strings; they become
        // ExternalSources and are excluded from the before/after history identity comparisons.
        var paths=datumSources.Select(x=>x.id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        paths.UnionWith(NativePathSources.Read(contents,cancel));
        // Sub-object IDs start as Null and are filled only by the branches that apply to the
        // requested kind.
        McObjectId feature=McObjectId.Null,face=McObjectId.Null,edge1=McObjectId.Null,edge2=McObjectId.Null,plane=McObjectId.Null;McObjectId[] sources=[];
        // Kinds beginning with "add_" create a new feature; every other kind edits the existing
        // feature named by FeatureId.
        var d=edit.Definition;var add=edit.Kind.StartsWith("add_");
        // Frame edges are matched by rebuilding an ID from each edge's GS marker and comparing its
        // string form with the client value; SingleOrDefault throws if two edges match.
        McObjectId FrameEdge(ModelEdgeReader.Snapshot snapshot,string key){
            var edge=snapshot.edges.SingleOrDefault(x=>Same(McObjectId.FromGsMarker(id,long.Parse(x.marker,CultureInfo.InvariantCulture)),S(d,key)));
            Need(edge is not null,"SUBENTITY_NOT_FOUND","Frame edge is not current.");
            return McObjectId.FromGsMarker(id,long.Parse(edge.marker,CultureInfo.InvariantCulture));
        }
        // Selected edges are matched on the reader's model_edge_id string instead, then turned
        // into a marker-based ID on this body.
        McObjectId SelectedEdge(ModelEdgeReader.Snapshot snapshot,string key){
            var edge=snapshot.edges.SingleOrDefault(e=>e.model_edge_id.Equals(S(d,key),StringComparison.OrdinalIgnoreCase));
            Need(edge is not null,"SUBENTITY_NOT_FOUND","Selected edge is not current.");
            return McObjectId.FromGsMarker(id,long.Parse(edge.marker,CultureInfo.InvariantCulture));
        }
        if(add){
            ModelViewFollowers.PrepareInsertion(views,true);
        }else{
            // The feature must be among the current history items; a missing ID yields Null and
            // therefore a null item, which fails the next check.
            feature=contents.SingleOrDefault(x=>Same(x,edit.FeatureId));var item=feature.IsNull?null:feature.GetObjectOfType<HistoryItem>();
            // Allowed states: status Ok, a suppression that ProjectedHistorySources treats as
            // healthy, or, for hole edits only, an unsuppressed item in NeedUpdate; status is
            // compared through its enum name.
            Need(item is not null&&item.HostSolidID==id&&(item.Status.ToString()=="Ok"||ProjectedHistorySources.HealthySuppressed(item)||
                (edit.Kind=="set_model_hole"&&!item.IsSuppressed&&item.Status.ToString()=="NeedUpdate")),"PRECONDITION_FAILED","Select a healthy feature owned by this body; intentional suppression will remain stored.");
            // Each set_ kind must point at its matching native type; the fallback arm, which
            // covers set_model_mirror and any other kind, requires a MirrorFeature.
            Need(edit.Kind switch{"set_model_sketch_frame"or"set_model_sketch_support"=>feature.GetObjectOfType<PlanarSketch>()is not null,
                "set_model_extrusion_extent"=>feature.GetObjectOfType<ExtrudeFeature>()is not null,
                "set_model_loft"=>feature.GetObjectOfType<LoftFeature>()is not null,"set_model_sweep"=>feature.GetObjectOfType<ExtrudeAlongPathFeature>()is not null,"set_model_hole"=>feature.GetObjectOfType<HoleFeature>()is not null,"set_model_thread"=>feature.GetObjectOfType<ThreadFeature>()is not null,"set_model_circular_pattern"=>feature.GetObjectOfType<CircularPatternFeature>()is not null,_=>feature.GetObjectOfType<MirrorFeature>()is not null},
                "INVALID_ARGUMENT","Feature type differs from requested editor.");
            if(edit.Kind=="set_model_circular_pattern"){
                var pattern=feature.GetObjectOfType<CircularPatternFeature>()!;using var variables=solid.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric);
                var info=variables?.GetVariableInfo(pattern.AngleParamVarID);
                Need(variables is not null&&!pattern.AngleParamVarID.IsNull&&variables.GetVariableHostObjectId(pattern.AngleParamVarID)==feature&&info is not null&&
                    double.TryParse(info.Expression,NumberStyles.Float,CultureInfo.InvariantCulture,out _),
                    "MODEL_STATE_UNAVAILABLE","Read the owning angular expression before replacing a formula-driven pattern angle.");
            }
        }
        // The edge token from the client's earlier edge read must equal a fresh capture; otherwise
        // the topology may have been renumbered and the request fails as STALE_TOPOLOGY.
        if(edit.Kind=="set_model_sketch_frame"){var snapshot=ModelEdgeReader.Capture(objectId,state,args.BridgeId,CancellationToken.None,cancel);
            Need(snapshot.edge_token==S(d,"edge_token"),"STALE_TOPOLOGY","Read current model edges before attaching the sketch frame.");
            edge1=FrameEdge(snapshot,"origin_edge_id");edge2=FrameEdge(snapshot,"axis_edge_id");
            // Checks the sketch and both frame edges against the definition before anything is
            // written.
            ModelSketchFrame.Preflight(feature.GetObjectOfType<PlanarSketch>(),edge1,edge2,d);}
        if(edit.Kind=="set_model_extrusion_extent"){
            var owner=feature.GetObjectOfType<ExtrudeFeature>()!;ModelExtrusionExtentEditor.Validate(owner,d);
            // through_all is accepted only for a cut extrusion; for example an additive extrusion
            // asking for through_all fails as INVALID_GEOMETRY.
            Need(S(d,"extent")!="through_all"||owner.PartOperation==Multicad.Mc3D.PartFeatureOperation.OperCut,
                "INVALID_GEOMETRY","Through-all requires a subtractive extrusion with material to cut.");
            // A to_face extent may end on another body: its faces are read from
            // target_body_handle, its face token is checked, and the face ID is built from the
            // target's handle, not the edited body's.
            if(S(d,"extent")=="to_face"){
                var target=CadStructureWriter.Find(db,S(d,"target_body_handle"));var surfaceRead=Wire.Element(ModelFaceReader.Capture(target,state,args.BridgeId,CancellationToken.None,cancel));
                Need(S(surfaceRead,"face_token")==S(d,"face_token"),"STALE_TOPOLOGY","Read current target model faces.");
                var surfaces=surfaceRead.GetProperty("faces");
                var selectedSurface=surfaces.EnumerateArray().SingleOrDefault(f=>S(f,"model_face_id").Equals(S(d,"face_id"),StringComparison.OrdinalIgnoreCase));
                Need(selectedSurface.ValueKind==JsonValueKind.Object,"SUBENTITY_NOT_FOUND","Requested terminal face is not current.");
                face=McObjectId.FromGsMarker(McObjectId.FromHandle(target.Handle.Value,active.ID),long.Parse(S(selectedSurface,"marker"),CultureInfo.InvariantCulture));
            }
        }
        // Add requests naming face_id (hole supports and thread faces) must present the current
        // face token, and the face must match exactly once.
        if(add&&d.TryGetProperty("face_id",out _)){
            var facesRead=Wire.Element(ModelFaceReader.Capture(objectId,state,args.BridgeId,CancellationToken.None,cancel));
            Need(S(facesRead,"face_token")==S(d,"face_token"),"STALE_TOPOLOGY","Read current native model faces.");
            var faces=facesRead.GetProperty("faces");var matches=faces.EnumerateArray().Where(f=>S(f,"model_face_id").Equals(S(d,"face_id"),StringComparison.OrdinalIgnoreCase)).ToArray();
            Need(matches.Length==1,"SUBENTITY_NOT_FOUND","Selected face is not current.");var facePick=matches[0];face=McObjectId.FromGsMarker(id,long.Parse(S(facePick,"marker"),CultureInfo.InvariantCulture));
            // For kinds ending in "_hole" the face record must carry a "plane" object; for every
            // other kind it must carry a "cylinder" object, so a planar face chosen for a thread
            // fails as UNSUPPORTED_FACE_TYPE.
            var faceFits=edit.Kind.EndsWith("_hole")?facePick.GetProperty("plane").ValueKind==JsonValueKind.Object:
                facePick.TryGetProperty("cylinder",out var c)&&c.ValueKind==JsonValueKind.Object;
            Need(faceFits,"UNSUPPORTED_FACE_TYPE","Hole requires a planar support; thread requires a cylindrical face.");}
        // Add requests that include edge_token re-read the body's edges and require the token to
        // be unchanged before any edge ID is trusted.
        if(add&&d.TryGetProperty("edge_token",out _)){
            var edges=ModelEdgeReader.Capture(objectId,state,args.BridgeId,CancellationToken.None,cancel);
            Need(edges.edge_token==S(d,"edge_token"),"STALE_TOPOLOGY","Read current native model edges.");
            if(edit.Kind.EndsWith("_hole")){
                edge1=SelectedEdge(edges,"first_edge_id");edge2=SelectedEdge(edges,"second_edge_id");
                // Both datum edges must be among the straight edges linked to the support face
                // resolved above.
                var datumEdges=Multicad.Mc3D.Service.GetLinkedFEVsToObject(face,Multicad.Geometry.EntityGeomType.LineSeg);
                Need(datumEdges is not null&&datumEdges.Contains(edge1)&&datumEdges.Contains(edge2),"INVALID_ARGUMENT","Both straight datum edges must belong to the support face.");
                var g1=Multicad.Mc3D.Service.GetFEVGeometry(edge1).LineSeg;var g2=Multicad.Mc3D.Service.GetFEVGeometry(edge2).LineSeg;
                // Two offsets measured from parallel edges cannot fix a point on the face, so
                // edges parallel within Tol3d are refused.
                Need(g1 is not null&&g2 is not null&&!g1.IsParallelTo(g2,Multicad.Mc3D.Service.Tol3d),"INVALID_GEOMETRY","Hole datum edges must not be parallel.");
            }else if(edit.Kind.EndsWith("_thread")){
                edge1=SelectedEdge(edges,"front_edge_id");
                var circular=Multicad.Mc3D.Service.GetLinkedFEVsToObject(face,Multicad.Geometry.EntityGeomType.Circle);
                // A thread starts from one of the circular edges linked to its chosen face; any
                // other edge is refused.
                Need(circular is not null&&circular.Contains(edge1),"INVALID_ARGUMENT","Choose a circular boundary edge of the thread face as its start.");
            }else{
                edge1=SelectedEdge(edges,"axis_edge_id");var model=edges.edges.Single(e=>Same(edge1,e.model_edge_id));
                Need(model.circle is null&&model.length>0&&Multicad.Mc3D.Service.GetFEVGeometry(edge1).GeometryType==EntityGeomType.LineSeg,
                    "INVALID_ARGUMENT","Pattern axis must be a straight native model edge.");
            }
        }
        // Each requested source ID is looked up in current history; unknown IDs become Null and
        // then fail the ownership check below.
        if(add&&d.TryGetProperty("source_feature_ids",out var featureIds)){sources=featureIds.EnumerateArray().Select(v=>contents.SingleOrDefault(x=>Same(x,v.GetString())))
                .ToArray();
            foreach(var value in sources){var valueItem=value.IsNull?null:value.GetObjectOfType<Multicad.Mc3D.FeatureEntity>();
                // Sources must be features of this body that are unsuppressed and have status Ok.
                Need(valueItem is not null&&valueItem.HostSolidID==id&&!valueItem.IsSuppressed&&
                    valueItem.Status.ToString()=="Ok","INVALID_ARGUMENT","Pattern sources must be healthy features of this body.");}}
        ModelDatumPlaneMirror.Binding mirrorDatum=null;
        // A mirror with datum_plane_id resolves the datum through ModelDatumPlaneMirror against
        // the expected token, with a no-op cancel when none was supplied, and uses that datum's
        // plane.
        if(edit.Kind=="add_model_mirror"&&d.TryGetProperty("datum_plane_id",out _)){var datumId=S(d,"datum_plane_id");
            var expected=S(d,"expected_datum_token");mirrorDatum=ModelDatumPlaneMirror.Resolve(datumId,expected,solid,args,state,tx,cancel??(()=>{}),views);
            plane=mirrorDatum.Datum.Plane.ID;}
        // When plane_id is also present it overwrites the plane chosen above; it must name a
        // WorkPlane found in this body's history.
        if(edit.Kind.EndsWith("_mirror")&&d.TryGetProperty("plane_id",out _)){plane=contents.FirstOrDefault(x=>Same(x,S(d,"plane_id")));
            Need(!plane.IsNull&&plane.GetObjectOfType<WorkPlane>()is not null,"INVALID_ARGUMENT","Use a native work-plane ID from model history, or reference_plane for a document datum.");}
        // Loft profile order is kept: index 0 becomes the base profile and the rest become
        // sections, and each entry must be a sketch profile hosted by this body.
        if(edit.Kind.EndsWith("_loft")){var profileIds=d.GetProperty("profile_ids");sources=profileIds.EnumerateArray().Select(v=>contents.SingleOrDefault(x=>Same(x,v.GetString()))).ToArray();
            foreach(var value in sources){var loftProfile=value.IsNull?null:value.GetObjectOfType<Multicad.Mc3D.SketchProfile>();
                Need(loftProfile is not null&&loftProfile.HostSolidID==id,"INVALID_ARGUMENT","Loft profiles must belong to this body.");}
            // Only regular lofts can be edited here, because the write sets the loft type to
            // regular.
            if(!add){Need(feature.GetObjectOfType<LoftFeature>().LoftType==LoftType.loftRegular,"INVALID_ARGUMENT",
                "This section editor preserves regular lofts; guided loft must retain its guide bindings.");}}
        else if(edit.Kind.EndsWith("_sweep")){
            // The new taper angle is validated against the existing sweep, with ReplacesFormulas
            // indicating whether formula drivers may be replaced.
            if(!add){ModelSweepFactory.ValidateTaper(feature.GetObjectOfType<ExtrudeAlongPathFeature>()!,N(d,"taper_angle"),ModelExtrusionExtentEditor.ReplacesFormulas(d));}
            var profile=contents.SingleOrDefault(x=>Same(x,S(d,"profile_id")));
            Need(!profile.IsNull&&profile.GetObjectOfType<Multicad.Mc3D.SketchProfile>()is { } p&&p.HostSolidID==id,
                "INVALID_ARGUMENT","Sweep profile must belong to the selected body's native history.");
            // Sweep sources are laid out as [profile, path1, path2, ...]; Execute relies on that
            // layout when it splits profile from paths.
            var pathHandles=d.GetProperty("path_handles");sources=ModelSweepFactory.ResolvePaths(pathHandles.EnumerateArray().Select(x=>x.GetString()!).ToArray(),state,tx);sources=[profile,..sources];
        }
        // For lofts and sweeps every profile involved, both the requested ones and, on edits, the
        // ones the feature uses now, gets a consumer snapshot so no other consumer is silently
        // changed.
        var profileBindings=new List<ProfileBinding>();
        if(edit.Kind.EndsWith("_loft")||edit.Kind.EndsWith("_sweep")){
            var actualProfiles=sources.Where(x=>x.GetObjectOfType<Multicad.Mc3D.SketchProfile>()is not null).ToList();
            if(!add){
                if(feature.GetObjectOfType<ExtrudeAlongPathFeature>() is { } sweep) actualProfiles.Add(sweep.ProfileID);
                if(feature.GetObjectOfType<LoftFeature>() is { } loft){
                    actualProfiles.Add(loft.ProfileID);
                    // Every existing loft section must still resolve; the cancel callback is
                    // checked once per section.
                    for(int i=0;i<loft.SectionsCount;i++){cancel?.Invoke();var section=loft.GetSection(i);Need(section is not null,"PROFILE_DISCOVERY_UNAVAILABLE",
                        "A retained loft section is unavailable.");actualProfiles.Add(section.ID);}
                }
            }
            // Distinct keeps a profile that is both old and new from being captured twice.
            foreach(var profileId in actualProfiles.Distinct()){cancel?.Invoke();
                var profile=profileId.GetObjectOfType<Multicad.Mc3D.SketchProfile>();
                Need(profile is not null,"PROFILE_DISCOVERY_UNAVAILABLE","An actual old/new selected profile is unavailable.");
                // Each profile's owning document must be the body's document; profiles from
                // another document are refused as PROFILE_OWNERSHIP_MISMATCH.
                var owner=profile.DbEntity.Document;Need(owner is not null&&owner.ID==solid.DbEntity.Document.ID,
                    "PROFILE_OWNERSHIP_MISMATCH","Selected profiles must belong to this actual native owner document.");
                var before=ModelProfileConsumers.Capture(profile,owner,cancel??(()=>{}));
                ModelProfileConsumers.RequireBody(before,solid);
                profileBindings.Add(new ProfileBinding(profile,owner,before));
            }
        }
        // Records the suppression flag of every history item; VerifyRetained later requires
        // each flag to be unchanged.
        var suppression=contents.Where(x=>x.GetObjectOfType<HistoryItem>() is not null)
            .ToDictionary(x=>x,x=>x.GetObjectOfType<HistoryItem>().IsSuppressed);
        var retainedDrivers=new Dictionary<McObjectId,string>();ModelHoleParameter.NumericEdit holeOffsets=null;
        if(!add){var owner=feature.GetObjectOfType<HistoryItem>()!;
            if(edit.Kind=="set_model_extrusion_extent"){var extrude=feature.GetObjectOfType<ExtrudeFeature>()!;
                // RetainedExpression yields the driver expression to keep for a variable given the
                // requested value, or null; only non-null results are kept for the post-write
                // check.
                void Retain(McObjectId variable,double? requested){var expression=ModelNumericDriverEditor.RetainedExpression(owner,variable,requested);
                    if(expression is not null)retainedDrivers.Add(variable,expression);}
                // A distance is passed only in Thin mode; otherwise null is passed for the
                // distance driver.
                Retain(extrude.DistanceParamVarID,ModelExtrusionExtentEditor.Mode(d)==ExtrudeParamExtType.Thin?N(d,"distance"):null);
                // taper_angle is held in radians in the definition and converted to degrees for
                // the driver, so 0.1 becomes about 5.7296.
                Retain(extrude.TaperAngleParamVarID,N(d,"taper_angle")*180.0/Math.PI);
            }else if(edit.Kind=="set_model_sweep"){
                var sweep=feature.GetObjectOfType<ExtrudeAlongPathFeature>()!;
                void Retain(McObjectId variable,double? requested){var expression=ModelNumericDriverEditor.RetainedExpression(owner,variable,requested);
                    if(expression is not null)retainedDrivers.Add(variable,expression);}
                Retain(sweep.TaperAngleParamVarID,N(d,"taper_angle")*180.0/Math.PI);
            }else if(edit.Kind=="set_model_hole"&&!d.TryGetProperty("center",out _)){
                holeOffsets=ModelHoleParameter.PrepareNumeric(feature.GetObjectOfType<HoleFeature>()!,d,cancel);
                foreach(var variable in holeOffsets.ExpectedExpressions.Keys)
                    ModelNumericDriverEditor.ValidateChangeScope(owner,variable,variable==holeOffsets.FirstVariable?holeOffsets.First:holeOffsets.Second,solid,
                        contents,views,cancel);
            }
        }
        // The model-space inventory is captured last, inside the same transaction, as the
        // membership baseline.
        return new(solid,objectId,layer.Name,contents,views,feature,face,edge1,edge2,plane,sources,Inventory(db,tx),paths,retainedDrivers,
            mirrorDatum,profileBindings.ToArray(),suppression,holeOffsets);
    }
    /// <summary>
    /// Validation only, in the caller's transaction; circular patterns are translated and validated
    /// by the pattern writer instead.
    /// </summary>
    internal static void Preflight(ModifyArguments a,DocumentState s,Transaction t,Action cancel=null){
        if(((ModelManufacturingEdit)a.Operations.Single()).Kind.EndsWith("_circular_pattern",StringComparison.Ordinal)){
            ModelPatternWriter.Preflight(ModelPatternRequest.Translate(a),s,t,cancel);
            return;
        }
        Resolve((ModelManufacturingEdit)a.Operations.Single(),a,s,t,cancel);
    }
    /// <summary>
    /// Re-checks the two snapshots Resolve took: every suppression flag and every profile's
    /// consumer set.
    /// </summary>
    static void VerifyRetained(Binding binding,McObjectId feature,bool add,Action cancel){
        // Null collections are treated as empty; cancel is invoked per item, so callers must pass
        // a non-null callback.
        foreach(var (owner,expected) in binding.Suppression??[]){cancel();var item=owner.GetObjectOfType<HistoryItem>();
            Need(item is not null&&item.IsSuppressed==expected,"MODEL_STATE_UNAVAILABLE",
                "An existing intentional suppression flag changed during the feature edit.");}
        foreach(var consumerBinding in binding.ProfileConsumers??[]){
            var before=consumerBinding.Before;var profile=consumerBinding.Profile;var owner=consumerBinding.Owner;
            // The feature is passed in the first trailing slot for edits and in the second for
            // additions, with default in the unused slot.
            ModelProfileConsumers.VerifyRetained(before,profile,owner,cancel,add?default:feature,add?feature:default);
        }
    }
    /// <summary>
    /// Placement changes only when updatePlacement is true, which Execute passes only for edits;
    /// size, depth, seat and bottom are always assigned from the definition.
    /// </summary>
    static void Hole(Multicad.Mc3D.HoleFeature h,JsonElement d,bool updatePlacement,ModelHoleParameter.NumericEdit offsets=null){
        if(updatePlacement&&offsets is not null){
            // Numeric offset edits prepared in Resolve take priority over both the center and the
            // two-edge paths below.
            ModelHoleParameter.ApplyNumeric(h,offsets);
        }else if(updatePlacement){
            var old=h.GetPlacement();Need(old is not null,"MODEL_STATE_UNAVAILABLE","Hole placement is unavailable.");
            // A center request builds a fresh fixed-position definition but keeps the old target
            // plane; otherwise the old definition is cloned so its edges and type survive.
            bool hasCenter=d.TryGetProperty("center",out _);var placement=hasCenter?IppDefinition.Create(IppDefinitionType.Dif_FixedPos):(IppDefinition)old.Clone();
            if(hasCenter)placement.TargetPlaneId=old.TargetPlaneId;
            // A new center is accepted only when the hole already has a fixed placement, so edge
            // constraints are never replaced by a point.
            if(d.TryGetProperty("center",out var c)){Need(old.DefType==IppDefinitionType.Dif_FixedPos,"INVALID_ARGUMENT",
                "Fixed center edits require an existing fixed placement; edge constraints are not silently discarded.");
                Need(HResultExtensions.IsSuccess(placement.SetFixedPosition(new Point3d(c[0].GetDouble(),c[1].GetDouble(),c[2].GetDouble()))),"MODEL_UPDATE_FAILED",
                "Native fixed placement rejected its center.");}
            else{Need(placement.DefType==IppDefinitionType.Dif_TwoEdges,
                "INVALID_ARGUMENT","Edge-offset edits require TwoEdges placement.");
                placement.Param1=N(d,"offset1");placement.Param2=N(d,"offset2");placement.Sector=d.GetProperty("sector").GetInt32();}
            Need(h.SetPlacement(placement),"MODEL_UPDATE_FAILED","Hole placement was rejected.");}
        // Depth is read and assigned only when the hole is not through, so through holes need no
        // depth value.
        h.Diameter=N(d,"diameter");h.IsFullDepth=B(d,"through");if(!h.IsFullDepth)h.Depth=N(d,"depth");
        // "counterbore" and "countersink" map to their seat types; "none" or any other string
        // gives a flat seat.
        h.SeatType=S(d,"seat") switch{"counterbore"=>HoleSeatType.Counterbore,"countersink"=>HoleSeatType.Countersink,_=>HoleSeatType.Flat};
        // Non-flat seats need seat_diameter; counterbores also need seat_depth, and countersinks
        // need seat_angle_degrees converted to radians.
        if(h.SeatType!=HoleSeatType.Flat){h.SeatDiameter=N(d,"seat_diameter");if(h.SeatType==HoleSeatType.Counterbore)h.SeatDepth=N(d,"seat_depth");else h.SeatAngle=R(d,"seat_angle_degrees");}
        // Bottom angle is set only when the bottom is not flat.
        h.FlatBottom=B(d,"flat_bottom");if(!h.FlatBottom)h.BottomAngle=R(d,"bottom_angle_degrees");
    }
    static void Thread(Multicad.Mc3D.ThreadFeature t,JsonElement d){
        // Length is assigned only when the thread is not full length, so full-length threads need
        // no length value.
        t.IsRight=B(d,"right_handed");t.IsInternal=B(d,"internal");t.Pitch=N(d,"pitch");t.IsFullLength=B(d,"full_length");
        if(!t.IsFullLength)t.Length=N(d,"length");
    }
    /// <summary>
    /// Reads the stored feature back and checks it against the definition; the kind picks the
    /// branch by exact name or by suffix.
    /// </summary>
    static void VerifyValues(McObjectId id,ModelManufacturingEdit edit){
        // Relative tolerance of 1e-8 with a floor of 1: 250 against 250.000001 differs by 1e-6
        // under a limit of 2.5e-6 and passes, while values below 1 must agree within 1e-8
        // absolute.
        static bool Near(double a,double b)=>Math.Abs(a-b)<=1e-8*Math.Max(1,Math.Max(Math.Abs(a),Math.Abs(b)));
        var d=edit.Definition;
        // The sketch frame check only confirms the feature is still a planar sketch; the hole
        // branch checks size, depth, bottom and seat, then placement (fixed type when a center was
        // requested, otherwise both offsets and sector); sweeps compare profile ID, raw radian
        // taper, orientation and operation; threads compare pitch, hand, internal flag and length.
        var ok=edit.Kind=="set_model_sketch_frame"?id.GetObjectOfType<PlanarSketch>() is not null:
            edit.Kind=="set_model_sketch_support"?ModelSketchSupport.Verify(id.GetObjectOfType<PlanarSketch>()!,d):
            edit.Kind=="set_model_extrusion_extent"?ModelExtrusionExtentEditor.Verify(id.GetObjectOfType<ExtrudeFeature>()!,d):
            edit.Kind.EndsWith("_loft")?id.GetObjectOfType<LoftFeature>() is { } loft&&loft.LoftType==LoftType.loftRegular&&
                loft.PartOperation==(S(d,"part_operation")=="cut"?Multicad.Mc3D.PartFeatureOperation.OperCut:
                Multicad.Mc3D.PartFeatureOperation.OperAdd):
            edit.Kind.EndsWith("_sweep")?id.GetObjectOfType<ExtrudeAlongPathFeature>() is { } sweep&&Same(sweep.ProfileID,S(d,"profile_id"))&&Near(sweep.Angle,N(d,"taper_angle"))&&
                sweep.ProfileOrientation==(S(d,"orientation")=="normal_to_path"?Multicad.Mc3D.SweepProfileOrientation.spoNormToPath:Multicad.Mc3D.SweepProfileOrientation.spoStartPlane)&&
                sweep.PartOperation==(S(d,"part_operation")=="cut"?Multicad.Mc3D.PartFeatureOperation.OperCut:Multicad.Mc3D.PartFeatureOperation.OperAdd):
            edit.Kind.EndsWith("_hole")?
                id.GetObjectOfType<HoleFeature>() is { } hole&&Near(hole.Diameter,N(d,"diameter"))&&hole.IsFullDepth==B(d,"through")&&
                (hole.IsFullDepth||Near(hole.Depth,N(d,"depth")))&&hole.FlatBottom==B(d,"flat_bottom")&&(hole.FlatBottom||Near(hole.BottomAngle,R(d,"bottom_angle_degrees")))&&
                hole.SeatType.ToString()==(S(d,"seat")=="none"?"Flat":S(d,"seat")=="counterbore"?"Counterbore":"Countersink")&&
                id.GetObjectOfType<HoleFeature>().GetPlacement() is { } placement&&
                (d.TryGetProperty("center",out _)?placement.DefType==IppDefinitionType.Dif_FixedPos:
                Near(placement.Param1,N(d,"offset1"))&&Near(placement.Param2,N(d,"offset2"))&&placement.Sector==d.GetProperty("sector").GetInt32())&&
                (hole.SeatType==HoleSeatType.Flat||Near(hole.SeatDiameter,N(d,"seat_diameter"))&&
                (hole.SeatType==HoleSeatType.Counterbore?Near(hole.SeatDepth,N(d,"seat_depth")):Near(hole.SeatAngle,R(d,"seat_angle_degrees"))))
                :
            edit.Kind.EndsWith("_thread")?id.GetObjectOfType<ThreadFeature>() is { } thread&&
                Near(thread.Pitch,N(d,"pitch"))&&thread.IsRight==B(d,"right_handed")&&thread.IsInternal==B(d,"internal")&&
                thread.IsFullLength==B(d,"full_length")&&(thread.IsFullLength||Near(thread.Length,N(d,"length")))
                :
            edit.Kind.EndsWith("_circular_pattern")?id.GetObjectOfType<CircularPatternFeature>() is { } pattern&&
                pattern.Size==d.GetProperty("count").GetInt32()&&Near(pattern.Angle,R(d,"angle_degrees")):
            id.GetObjectOfType<MirrorFeature>() is not null;
        // Any mismatch is reported as MODEL_UPDATE_FAILED.
        Need(ok,"MODEL_UPDATE_FAILED","Native feature did not retain requested parameters.");
    }
    /// <summary>
    /// Resolve, write under an undo point, rebuild, verify, close the undo point, verify again,
    /// then build and record the receipt; circular patterns go to the pattern writer instead.
    /// </summary>
    internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){
        if(((ModelManufacturingEdit)args.Operations.Single()).Kind.EndsWith("_circular_pattern",StringComparison.Ordinal))
            return ModelPatternWriter.Execute(ModelPatternRequest.Translate(args),state,job,context,log);
        // native marks that the write phase has begun, which decides between an unknown and a
        // not-started error; stage names the phase reported on failure.
        McUndoPoint tracker=null;Binding b=null;bool native=false;McObjectId created=McObjectId.Null;string stage="preflight";object placement=null;
        // IDs of datums created while applying sketch frames or supports; they are allowed as new
        // model-space members and as new path items.
        var createdDatums=new HashSet<McObjectId>();
        // Clears the field before stopping, so a second call from the catch block does nothing;
        // Dispose runs even if Stop throws.
        void StopTracker(){var current=tracker;tracker=null;if(current is not null){try{current.Stop();}finally{current.Dispose();}}}
        try{
            var edit=(ModelManufacturingEdit)args.Operations.Single();var d=edit.Definition;bool add=edit.Kind.StartsWith("add_");
            // Resolve runs in its own transaction, which is disposed before the native write; only
            // the Binding values carry over.
            using(var tx=state.Document.Database.TransactionManager.StartTransaction())b=Resolve(edit,args,state,tx,job.CheckCancellation);
            if(b.Datum is not null)ModelDatumPlaneMirror.PreWrite(b.Datum,args,state,job.CheckCancellation);
            job.CheckCancellation();ModelViewFollowers.CheckStandalone(b.Body,b.Views,job.CheckCancellation);
            // From here on any failure is reported as WRITE_OUTCOME_UNKNOWN, since native history
            // may already have changed.
            tracker=new McUndoPoint(false);tracker.Start();native=true;stage="native_write";
            if(add)ModelViewFollowers.PrepareInsertion(b.Views,false);
            // For edits the created ID is the edited feature; every add branch replaces it with
            // the new feature's ID.
            created=b.Feature;
            if(edit.Kind=="set_model_sketch_frame")ModelSketchFrame.Apply(created.GetObjectOfType<PlanarSketch>()!,b.Edge1,b.Edge2,d,createdDatums);
            else if(edit.Kind=="set_model_sketch_support")ModelSketchSupport.Apply(created.GetObjectOfType<PlanarSketch>()!,d,createdDatums);
            else if(edit.Kind=="set_model_extrusion_extent")ModelExtrusionExtentEditor.Apply(created.GetObjectOfType<ExtrudeFeature>()!,d,b.Face);
            else if(edit.Kind.EndsWith("_loft")){
                // New lofts use Sources[0] as the profile and the remaining sources as sections.
                var loft=add?b.Body.AddLoftFeature(b.Sources[0],b.Sources.Skip(1).ToArray()):
                    created.GetObjectOfType<LoftFeature>();
                Need(loft is not null,"MODEL_UPDATE_FAILED","Native loft feature creation failed.");
                created=loft.ID;
                // Trailing sections are removed until there are no more than Sources.Length; for
                // example 5 sections with 3 sources removes index 4 and then index 3.
                if(!add){while(loft.SectionsCount>b.Sources.Length)Need(loft.RemoveSection(loft.SectionsCount-1),
                    "MODEL_UPDATE_FAILED","Loft rejected section removal.");
                    // The later check expects GetSection(i) to equal Sources[i] for every index,
                    // so index 0 is the base profile set here.
                    loft.ProfileID=b.Sources[0];
                    // Existing slots are replaced and missing ones appended: with 2 sections and 4
                    // sources, index 1 is set and indexes 2 and 3 are added.
                    for(int i=1;i<b.Sources.Length;i++)Need(i<loft.SectionsCount?loft.SetSection(i,b.Sources[i]):loft.AddSection(b.Sources[i]),"MODEL_UPDATE_FAILED","Loft rejected a section.");}
                loft.LoftType=LoftType.loftRegular;loft.PartOperation=S(d,"part_operation")=="cut"
                    ?Multicad.Mc3D.PartFeatureOperation.OperCut:Multicad.Mc3D.PartFeatureOperation.OperAdd;
            }
            else if(edit.Kind.EndsWith("_sweep")){
                // Path parameters are every source after the profile.
                var paths=b.Sources.Skip(1).Select(id=>new McGeomParam{ID=id}).ToList();
                var sweep=add?b.Body.AddExtrudeAlongPathFeature(b.Sources[0],paths):
                    created.GetObjectOfType<ExtrudeAlongPathFeature>();
                Need(sweep is not null,"MODEL_UPDATE_FAILED","Native sweep feature creation failed.");created=sweep.ID;sweep.ProfileID=b.Sources[0];
                // Paths are set explicitly only on edits; a new sweep received them at creation.
                if(!add)Need(sweep.SetPath(paths),"MODEL_UPDATE_FAILED","Native sweep rejected changed path.");
                sweep.ProfileOrientation=S(d,"orientation")=="normal_to_path"
                    ?Multicad.Mc3D.SweepProfileOrientation.spoNormToPath
                    :Multicad.Mc3D.SweepProfileOrientation.spoStartPlane;
                // Formula-driven taper is replaced when adding, or when the definition asks to
                // replace formulas.
                ModelSweepFactory.SetTaper(sweep,N(d,"taper_angle"),add||ModelExtrusionExtentEditor.ReplacesFormulas(d));
                sweep.PartOperation=S(d,"part_operation")=="cut"
                    ?Multicad.Mc3D.PartFeatureOperation.OperCut:Multicad.Mc3D.PartFeatureOperation.OperAdd;
            }
            else if(edit.Kind.EndsWith("_hole")){
                Multicad.Mc3D.HoleFeature h;
                if(add){
                    // A center gives a fixed-position placement; otherwise a two-edge placement is
                    // bound to the datum edges from Resolve with both offsets and the sector.
                    var hasCenter=d.TryGetProperty("center",out var c);
                    var holePlacement=IppDefinition.Create(hasCenter?IppDefinitionType.Dif_FixedPos:IppDefinitionType.Dif_TwoEdges);
                    holePlacement.TargetPlaneId=b.Face;
                    if(hasCenter)Need(HResultExtensions.IsSuccess(holePlacement.SetFixedPosition(new Point3d(c[0].GetDouble(),c[1].GetDouble(),c[2].GetDouble()))),
                        "MODEL_UPDATE_FAILED","Native fixed placement rejected its center.");
                    else{holePlacement.SetAssocParams(new McGeomParam{ID=b.Edge1},new McGeomParam{ID=b.Edge2});holePlacement.Param1=N(d,"offset1");holePlacement.Param2=N(d,"offset2");holePlacement.Sector=d.GetProperty("sector").GetInt32();}
                    // Only simple holes are created; the Hole call below then sets size, seat and
                    // bottom without touching placement.
                    h=b.Body.AddHoleFeature(HoleFeatureType.hfSimple,holePlacement);Need(h is not null,"MODEL_UPDATE_FAILED","Native hole creation failed.");created=h.ID;
                }else{
                    h=created.GetObjectOfType<HoleFeature>();
                }
                Hole(h,d,!add,b.HoleOffsets);
            }
            else if(edit.Kind.EndsWith("_thread")){
                var t=add?b.Body.AddThreadFeature(b.Face,B(d,"right_handed")):created.GetObjectOfType<ThreadFeature>();
                Need(t is not null,"MODEL_UPDATE_FAILED","Native thread creation failed.");created=t.ID;
                // The start edge is set and the entity updated before the thread's remaining
                // parameters are applied.
                if(add){t.FrontEdgeId=b.Edge1;t.DbEntity.Update();}
                Thread(t,d);
            }else if(edit.Kind.EndsWith("_circular_pattern")){
                var pattern=add?b.Body.AddCircularPatternFeature(b.Sources,new McGeomParam{ID=b.Edge1},d.GetProperty("count").GetInt32(),R(d,"angle_degrees")):
                    created.GetObjectOfType<CircularPatternFeature>();
                Need(pattern is not null,"MODEL_UPDATE_FAILED","Native circular pattern creation failed.");created=pattern.ID;
                pattern.Size=d.GetProperty("count").GetInt32();
                if(add) pattern.Angle=R(d,"angle_degrees");
                else using(var v=b.Body.DbEntity.Document.GetDocumentVariablesManager(Constraint2dNetType.N2DParametric))
                    Need(v?.SetVariableExpression(pattern.AngleParamVarID,(N(d,"angle_degrees")).ToString("R",CultureInfo.InvariantCulture))==true,"MODEL_UPDATE_FAILED",
                        "Native pattern angle expression was rejected.");
            }else{
                // A reference_plane name replaces the binding's plane with a global plane, and the
                // later dependency check uses that plane.
                if(d.TryGetProperty("reference_plane",out var reference))b=b with{Plane=ReferencePlane(reference.GetString()!)};
                var mirror=add?b.Body.AddMirrorFeature(b.Sources,b.Plane):created.GetObjectOfType<MirrorFeature>();
                Need(mirror is not null,"MODEL_UPDATE_FAILED","Native mirror creation failed.");created=mirror.ID;
                // The plane is set even on a new mirror, and a refusal fails the write.
                Need(mirror.SetPlane(b.Plane),"MODEL_UPDATE_FAILED","Native mirror plane was rejected.");
            }
            var owner=created.GetObjectOfType<HistoryItem>();
            // A new feature is ordered directly after the last model item recorded by the view
            // followers, then the followers complete their insertion.
            if(add){if(owner.OrderObjBefore!=b.Views.LastModelItem)Need(owner.SetOrderObjBefore(b.Views.LastModelItem,false),
                "MODEL_UPDATE_FAILED","Feature predecessor was rejected.");
                 ModelViewFollowers.CompleteInsertion(b.Views,created);}
            owner.DbEntity.Update();
            // Everything is updated; edits also rebuild the part and update again before
            // verification.
            stage="rebuild";McObjectManager.UpdateAll();
            if(!add){Need(b.Body.RebuildPart(),"MODEL_UPDATE_FAILED","Native model rebuild failed.");McObjectManager.UpdateAll();}
            job.CheckCancellation();stage="verify";
            var now=ModelInventoryBudget.History(b.Body,job.CheckCancellation);
            // Every earlier history item not in ExternalSources must still exist, and the created
            // feature must be present.
            Need(b.Contents.Where(x=>!b.ExternalSources.Contains(x.ToString())).All(now.Contains)&&now.Contains(created),"MODEL_STATE_UNAVAILABLE","Existing history was lost.");
            // Path items after the write plus created datums form the set excluded from the
            // identity comparison for edits.
            var pathItems=NativePathSources.Read(now,job.CheckCancellation);pathItems.UnionWith(createdDatums.Select(x=>x.ToString()));
            using(var readTx=state.Document.Database.TransactionManager.StartTransaction()){
                // Projected sources are checked again over the new history, this time with no
                // feature exempt.
                var healthy=ProjectedHistorySources.Read(b.Body,now.ToArray(),state,readTx,job.CheckCancellation);
                ProjectedHistorySources.Healthy(now.ToArray(),healthy);
            }
            VerifyValues(created,edit);
            if(b.HoleOffsets is not null)
                ModelHoleParameter.VerifyNumeric(created.GetObjectOfType<Multicad.Mc3D.HoleFeature>(),b.HoleOffsets);
            ModelNumericDriverEditor.VerifyRetained(owner,b.RetainedDriverExpressions);
            VerifyRetained(b,created,add,job.CheckCancellation);
            // Loft sections must equal the requested sources in order, index 0 included.
            if(edit.Kind.EndsWith("_loft")){var lf=created.GetObjectOfType<LoftFeature>();Need(Enumerable.Range(0,lf.SectionsCount).Select(i=>lf.GetSection(i).ID).SequenceEqual(b.Sources),"MODEL_UPDATE_FAILED","Loft lost ordered section bindings.");}
            // Sweep path IDs must equal the requested paths in order.
            if(edit.Kind.EndsWith("_sweep"))Need(created.GetObjectOfType<ExtrudeAlongPathFeature>().GetPath().Select(p=>p.ID).SequenceEqual(b.Sources.Skip(1)),"MODEL_UPDATE_FAILED","Sweep lost ordered path bindings.");
            // The final history link must be the new feature when it was added without followers;
            // otherwise it must be the last history item recorded by the view followers.
            Need(owner.HostSolidID==b.Body.ID&&b.Body.LastPartItemID==(add&&b.Views.ViewIds.Length==0?created:b.Views.LastHistoryItem),"MODEL_STATE_UNAVAILABLE","Feature ownership or final history link changed.");
            // On edits the set of non-path, non-external items must be identical before and after,
            // so no history item gained or lost identity.
            if(!add)Need(now.Where(x=>!pathItems.Contains(x.ToString())&&!b.ExternalSources.Contains(x.ToString())).ToHashSet().SetEquals(b.Contents.Where(x=>!b.ExternalSources.Contains(x.ToString()))),"MODEL_STATE_UNAVAILABLE","Editing parameters changed existing history identities.");
            // Additions with sources must list every source among their dependencies; a null
            // dependency list counts as empty and fails.
            if(add&&b.Sources.Length!=0){var dependsOn=owner.GetDependsOn(false,false)??new List<McObjectId>();
                Need(b.Sources.All(dependsOn.Contains),"MODEL_STATE_UNAVAILABLE","Pattern lost a requested source dependency.");}
            // A mirror must depend on its plane; a null dependency list fails the check.
            if(edit.Kind.EndsWith("_mirror"))Need(owner.GetDependsOn(false,false)?.Contains(b.Plane)==true,"MODEL_STATE_UNAVAILABLE","Mirror did not retain the requested plane dependency.");
            if(b.Views.HasFollowers){if(add)ModelViewFollowers.VerifyAfterInsertion(b.Body,b.Views,created,job.CheckCancellation,true);
                else ModelViewFollowers.Verify(b.Body,b.Views,job.CheckCancellation,true);}
            EntityRef actualEntity;
            using(var tx=state.Document.Database.TransactionManager.StartTransaction()){
                // Exactly one model-space solid must map to the body's MultiCAD ID; its handle may
                // differ from the original if the body was replaced.
                var members=Inventory(state.Document.Database,tx);var matches=members.Where(x=>tx.GetObject(x,OpenMode.ForRead) is Solid3d&&McObjectId.FromHandle(x.Handle.Value,McDocument.ActiveDocument.ID)==b.Body.ID).ToArray();
                Need(matches.Length==1,"OBJECT_IDENTITY_MISMATCH","Native representation is not unique.");
                // A new member is expected only if it is a created datum or is the mirror's work
                // plane.
                bool ExpectedMember(ObjectId x){var member=McObjectId.FromHandle(x.Handle.Value,McDocument.ActiveDocument.ID);
                    return createdDatums.Contains(member)||!b.Plane.IsNull&&b.Plane.GetObjectOfType<WorkPlane>() is not null&&member==b.Plane;}
                // New members may only be the body or expected datums, and the only member allowed
                // to vanish is the original body handle, so a body that got a new handle still
                // passes.
                Need(members.Except(b.Inventory).All(x=>x==matches[0]||ExpectedMember(x))&&b.Inventory.Except(members).All(x=>x==b.Source),"MODEL_STATE_UNAVAILABLE","Unrelated entities changed membership.");
                // The resulting body must be non-empty and keep its original layer name.
                var source=(Solid3d)tx.GetObject(matches[0],OpenMode.ForRead);Need(!source.IsNull&&source.Layer==b.Layer,"MODEL_UPDATE_FAILED","Resulting body is empty or changed layer.");
                actualEntity=new EntityRef(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(matches[0].Handle.ToString()));
            }
            var resultParameters=ModelManufacturingHistory.Parameters(created);
            Need(resultParameters is not null,"MODEL_STATE_UNAVAILABLE","Result feature parameters are unavailable.");
            // Parameter snapshot returned in the receipt; mirror-datum requests refresh it after
            // the undo point closes.
            var after=Wire.Element(resultParameters);
            ModelDatumPlaneRead datumResult=null;
            if(b.Datum is not null){
                using var verifyTx=state.Document.Database.TransactionManager.StartTransaction();
                datumResult=ModelDatumPlaneMirror.Verify(b.Datum,b.Body,created,args,state,verifyTx,job.CheckCancellation);
                // With a mirror datum, the combined parameter and datum payload must stay under
                // the shared byte budget.
                Need(JsonSerializer.SerializeToUtf8Bytes(new{parameterSnapshot=after,datumRead=datumResult},Wire.Json).Length<245760,"ENTITY_TOO_LARGE",
                    "Actual native mirror/datum metadata exceeds the common transport budget; use focused reads.");
            }
            // Commit begins before the undo point is stopped; a failure from here until
            // RecordCommit still falls into the unknown outcome.
            job.BeginCommit();
            StopTracker();
            // Suppression, profile-consumer and hole-offset checks are repeated after closing the
            // undo point, so the receipt reflects the closed state.
            VerifyRetained(b,created,add,job.CheckCancellation);
            if(b.HoleOffsets is not null)
                ModelHoleParameter.VerifyNumeric(created.GetObjectOfType<Multicad.Mc3D.HoleFeature>(),b.HoleOffsets);
            if(b.Datum is not null){
                stage="verify_after_native_close";
                using var postWriteTx=state.Document.Database.TransactionManager.StartTransaction();
                datumResult=ModelDatumPlaneMirror.Verify(b.Datum,b.Body,created,args,state,postWriteTx,job.CheckCancellation);
                // The body's current representation handle is re-read after closure and becomes
                // the entity reported in the receipt.
                var boundary=ModelHistoryEditGuard.CurrentRepresentation(b.Body,state,postWriteTx,job.CheckCancellation);
                actualEntity=new EntityRef(args.BridgeId,args.DocumentId,Validation.NormalizeHandle(boundary.Handle.ToString()));
                var parameters=ModelManufacturingHistory.Parameters(created);
                Need(parameters is not null,"MODEL_STATE_UNAVAILABLE","Native mirror parameters are unavailable after native closure.");
                after=Wire.Element(parameters);
            }
            var oldEntity=new EntityRef(args.BridgeId,args.DocumentId,edit.Handles[0]);
            // A changed handle marks the body as replaced; the old and new refs then fill the two
            // lists that follow the modified list.
            var replaced=oldEntity.handle!=actualEntity.handle;
            var change=new ModelManufacturingChange(edit.Kind,actualEntity,b.Body.ID.ToString(),
                created.ToString(),after,datumResult);
            // Only the manufacturing-change slot is filled; rollback is declared not_guaranteed
            // and every other change list is null.
            var modified=new ModifiedEntities(args.OperationId,"committed",false,[actualEntity],
                replaced?[oldEntity]:[],replaced?[actualEntity]:[],[],"not_guaranteed",(ContourMapping[])null,
                (ModelFeatureMapping[])null,(ModelSketchChange[])null,(SketchConstraintChange[])null,
                (ModelParameterNameChange[])null,(ModelUserVariableChange[])null,(DrawingCircleChange[])null,
                (DrawingProfileChange[])null,(ModelPlacementChange[])null,(ContourAssemblyMapping[])null,
                (ModelRevolutionChange[])null,(ModelEdgeFeatureChange[])null,(ModelPatternChange[])null,
                (ModelPatternElementChange[])null,(ModelShellChange[])null,(ModelFeatureSuppressionChange[])null,
                (SolidSliceMapping[])null,(SolidSeparationMapping[])null,[change],(SolidBooleanChange[])null,
                (RegionBooleanChange[])null,(ModelFeatureRevolutionMapping[])null,(MTextFormatChange[])null,
                (ContourCornerResult[])null,(SolidStockChange[])null,(TableTopologyChange[])null,
                (ToleranceFrameChange[])null,(SolidImprintChange[])null,(RepetitionResult[])null,
                (ModelSketchVisibilityChange[])null,(TextFormatChange[])null);
            // Both warnings are always attached, whatever the kind.
            var warnings=new List<string>{"ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.","NATIVE_FEATURE_CHANGED: Review the resulting feature group and its dependent geometry; retained parameters alone do not establish engineering correctness."};
            if(b.Datum is not null)warnings.AddRange(b.Datum.Part.Warnings);
            // Threads get an extra warning because only the feature metadata, not helical
            // geometry, is verified.
            if(edit.Kind.EndsWith("_thread"))warnings.Add("THREAD_REPRESENTATION_UNVERIFIED: Native ThreadFeature is stored. This does not certify a physical helical B-rep; do not claim physical helical geometry from feature metadata alone.");
            // Warnings are de-duplicated by exact text before the receipt is built.
            var receipt=Result.Ok(job.OriginalRequestId,modified,context,warnings.Distinct(StringComparer.Ordinal).ToArray());
            // Datum receipts are size-checked again on the full serialized receipt.
            if(b.Datum is not null)Need(JsonSerializer.SerializeToUtf8Bytes(receipt,Wire.Json).Length<=245760,"ENTITY_TOO_LARGE","Actual native mirror/datum receipt exceeds the common transport budget.");
            receipt=ModelViewFollowers.WithWarnings(receipt,b.Views);
            // Once recorded, this receipt is what the catch block returns if anything later
            // throws.
            job.RecordCommit(receipt);
            return receipt;
        }catch(Exception ex){
            // A recorded commit takes precedence over any error, so a committed write is never
            // reported as failed.
            var committed=job.CommittedResult;
            if(committed is not null)
                return committed;
            Exception rollbackFailure=null;
            // The undo point is stopped if it is still open; a failure here is kept and reported
            // as cleanup text.
            try{StopTracker();}catch(Exception rollbackEx){rollbackFailure=rollbackEx;}
            // Outcome is unknown once the native write began or cleanup failed; otherwise nothing
            // was written.
            bool unknown=native||rollbackFailure is not null;
            // DomainException keeps its own code, cancellation becomes CANCELLED, and anything
            // else becomes MODEL_MANUFACTURING_FAILED.
            var code=ex is DomainException de?de.Error.code:ex is OperationCanceledException?"CANCELLED":"MODEL_MANUFACTURING_FAILED";
            log.Write(job.Operation,job.OriginalRequestId,"manufacturing_failure",0,stage,job.OperationId);
            // Unknown outcomes hide the original message behind a generic one with status
            // "unknown"; the details still carry cause, stage, message, the body ID (null if
            // Resolve failed) and the feature ID.
            return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?
                "Native feature outcome is unverified. Inspect body/history before dependent work.":ex.Message,
                unknown?"unknown":"not_started",context,new{cause=code,stage=stage,
                    message=ex.Message,body_mc_id=b?.Body.ID.ToString(),feature_id=created.ToString(),
                    placement=placement,cleanup=rollbackFailure?.Message})with{warnings=["ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id."]};
        }
    }
}
