/*
 * Validates and applies batches of dimension-association edits inside one Teigha transaction, and
 * also checks and completes associations requested while a dimension is created. Resolve turns
 * each edit into a Binding after confirming the dimension, its layer and its association token.
 * Preflight runs only that step, while Execute reopens each dimension for write, then posts,
 * refreshes or detaches the association, reads it back and verifies it before committing. The
 * receipt is sized against a transport byte limit both before any write and before commit. Once a
 * mutation has started, any failure is reported as an unknown outcome rather than as not started.
 */
namespace NanoCADBridge;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using System.Text.Json;
internal static class CadDimensionAssociationWriter {
 internal static bool Handles(ModifyArguments args)=>args.Operations.Any(edit=>edit is DimensionAssociationEdit);
 /// <summary>
 /// Index keeps the operation's position in the request so receipts can refer back to it. Points
 /// holds the expected point states: the requested bindings for an associate, the current points
 /// otherwise. Sources is the source inventory taken before the write, which VerifySources compares
 /// with the readback.
 /// </summary>
 private sealed record Binding(int Index,DimensionAssociationEdit Edit,Teigha.DatabaseServices.ObjectId Id,CadDimensionAssociation.Snapshot Before,CadDimensionAssociation.PointState[] Points,JsonElement Sources);
 private static Binding[] Resolve(ModifyArguments args,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Action cancel){
  // Batch-level checks run before any dimension is opened. space is the owner every dimension must
  // belong to, and one budget is shared by all edits so the batch as a whole is bounded.
  DimensionAssociationValidation.Batch(args.Operations);WriteSpace.Check(args);var space=CadWriteSpace.Resolve(db,tr,args.TargetSpace);var bindings=new List<Binding>();var budget=new ModelInventoryBudget(cancel);
  for(int index=0;index<args.Operations.Length;index++){
   // Handles.Single() throws unless the edit names exactly one handle, so each operation addresses
   // exactly one dimension.
   cancel();var edit=(DimensionAssociationEdit)args.Operations[index];var id=CadStructureWriter.Find(db,edit.Handles.Single());
   var dimension=tr.GetObject(id,Teigha.DatabaseServices.OpenMode.ForRead) as Teigha.DatabaseServices.Dimension;
   // Comparing the database pointer, ObjectId and owner rejects a dimension from another database,
   // one reached through a different id, or one outside the resolved space.
   CadDimensionAssociation.Need(dimension is not null && CadDimensionAssociation.Supported(dimension.GetType())&&dimension.Database?.UnmanagedObject==db.UnmanagedObject&&dimension.ObjectId==id&&dimension.OwnerId==space,"Select one exact resident ordinary dimension in requested Model or active ordinary Paper space.","OUT_OF_SCOPE");
   var layer=(Teigha.DatabaseServices.LayerTableRecord)tr.GetObject(dimension!.LayerId,Teigha.DatabaseServices.OpenMode.ForRead);
   CadDimensionAssociation.Need(!layer.IsLocked&&!layer.IsDependent,"The dimension layer must be local and unlocked.","LAYER_UNAVAILABLE");
   var before=CadDimensionAssociation.Capture(dimension,db,tr,cancel,default);
   // The caller must send back the token it read earlier. Any change to the dimension, its sources
   // or its association since then stops the whole batch before anything is written.
   CadDimensionAssociation.Need(before.Token==edit.AssociationToken,"Dimension/source/association state changed; refresh geometry.association.association_token.","DIMENSION_ASSOCIATION_CHANGED");
   var expected=before.Points;
   // For associate, the expected points come from the requested bindings and must match the
   // dimension's current points. For update and detach they stay the captured points, and Flags
   // must already equal 3, the value VerifyBound demands after a bind.
   if(edit.Action=="associate_dimension"){
    CadDimensionAssociation.Need(before.Association.IsNull,"The dimension already has native association storage; detach an active supported association first. Inactive retained storage is observed without replacement/purge.","UNSUPPORTED_DIMENSION_ASSOCIATION");
    expected=CadDimensionAssociation.Bindings(edit.Bindings,before.Kind,space,db,tr,cancel);
    CadDimensionAssociation.MatchPoints(dimension,expected);
   } else CadDimensionAssociation.Need(before.Flags==3,"Update/detach needs a current supported active native association.","UNSUPPORTED_DIMENSION_ASSOCIATION");
   // Sources are inventoried now so VerifySources can compare them after the write. Charging the
   // edit, snapshot and sources to the shared budget bounds the batch's total size.
   var sources=CadDimensionAssociation.SourcesFor(dimension,expected,before.Association,db,tr,cancel);budget.Add(new{edit,before,sources});bindings.Add(new(index,edit,id,before,expected,sources));}
  return bindings.ToArray();
 }
 /// <summary>
 /// Runs the full Resolve validation with a no-op cancel and discards the bindings, so a preflight
 /// only opens objects for read and writes nothing.
 /// </summary>
 internal static void Preflight(ModifyArguments args,DocumentState state,Teigha.DatabaseServices.Transaction tr,Action? cancel=null)=>Resolve(args,state.Document.Database,tr,cancel??(static()=>{}));
 internal static void PreflightCreation(DimensionSpec spec,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Teigha.DatabaseServices.ObjectId space,Action cancel){
  // With no requested associations, the new dimension stays plain and nothing is checked.
  if(spec.Associations is null)return;
  // Roles gives the origin and measured roles for the dimension kind, and Single requires exactly
  // one binding per role.
  var points=CadDimensionAssociation.Bindings(spec.Associations,spec.Kind,space,db,tr,cancel);var roles=CadDimensionAssociation.Roles(spec.Kind);var origin=points.Single(point=>point.Role==roles.Item1);var measured=points.Single(point=>point.Role==roles.Item2);
  // Coordinates are compared with Z set to 0 and a tolerance of 1e-7. A snap evaluated at (10,5,0)
  // against First (10.00000005,5) is 5e-8 away and passes; against (10.000001,5) it is 1e-6 away
  // and fails.
  CadDimensionAssociation.Need(origin.Evaluated.DistanceTo(new Teigha.Geometry.Point3d(spec.First.X,spec.First.Y,0))<=1e-7&&measured.Evaluated.DistanceTo(new Teigha.Geometry.Point3d(spec.Second.X,spec.Second.Y,0))<=1e-7,"Creation coordinates must describe the actual selected source snaps; association does not fabricate or replace source geometry.","DIMENSION_SOURCE_POINT_MISMATCH");
  // Each distinct source entity is checked once, even when both points snap to the same one.
  foreach(var id in points.Select(point=>point.Source).Distinct())SourcesForDefinition(CadDimensionAssociation.Source(id,space,db,tr,cancel),db,tr,cancel);
 }
 /// <summary>
 /// Re-checks the source against its own owner, charges its XData to a fresh budget and captures
 /// its owned metadata. The using disposes the XData buffer when the method returns.
 /// </summary>
 private static void SourcesForDefinition(Teigha.DatabaseServices.Entity entity,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Action cancel){CadDimensionAssociation.Source(entity.ObjectId,entity.OwnerId,db,tr,cancel);using var xdata=entity.XData;new ModelInventoryBudget(cancel).Add(xdata is null?null:NativeOwnedMetadata.Buffer(xdata,cancel,_=>{}));NativeOwnedMetadata.Capture(entity,tr,cancel,true,null,false);}
 internal static void CompleteCreation(Teigha.DatabaseServices.Dimension dimension,DimensionSpec spec,Teigha.DatabaseServices.Database db,Teigha.DatabaseServices.Transaction tr,Action cancel){
  // Runs after the dimension exists. A freshly created dimension must carry no association storage
  // before Post writes one.
  if(spec.Associations is null)return;var before=CadDimensionAssociation.Capture(dimension,db,tr,cancel,default);CadDimensionAssociation.Need(before.Association.IsNull,"The newly created dimension already has an unexpected native association.","UNSUPPORTED_DIMENSION_ASSOCIATION");
  var expected=CadDimensionAssociation.Bindings(spec.Associations,spec.Kind,dimension.OwnerId,db,tr,cancel);CadDimensionAssociation.MatchPoints(dimension,expected);
  // Sources are inventoried with a null association before posting, which gives the baseline that
  // VerifySources compares against afterwards.
  var sources=CadDimensionAssociation.SourcesFor(dimension,expected,Teigha.DatabaseServices.ObjectId.Null,db,tr,cancel);
  var posted=CadDimensionAssociation.Post(dimension,expected,db,tr,cancel);
  CadDimensionAssociation.Snapshot after;
  // Readback must show both points bound as requested, and VerifyDefinition gets false, as Execute
  // passes for every action but update. A mismatch is rethrown with its code, message and
  // retryable flag unchanged. Its details gain the posted association handle, the before and after
  // update observations, and a fresh observation taken after PointRef cleanup.
  try{after=CadDimensionAssociation.Capture(dimension,db,tr,cancel,default);VerifyBound(expected,after);CadDimensionAssociation.VerifyDefinition(before,after,false);}
  catch(DomainException error){throw new DomainException(error.Error.code,error.Error.message,error.Error.retryable,new{original_details=(object?)error.Error.details,posted_association_handle=CadDimensionAssociation.SafeId(posted.Association),before_update=(object?)posted.BeforeUpdate,after_update=(object?)posted.AfterUpdate,after_point_ref_cleanup=(object?)CadDimensionAssociation.ObservePosted(dimension,expected,posted.Association,tr,"after_PointRef_cleanup")});}
  // Metadata and containers captured before the post must survive. The sources read back against
  // the new association must match the baseline.
  CadDimensionAssociation.Retained(before.Metadata,after.Metadata,after.Association,tr,db,cancel,before.Containers);CadDimensionAssociation.VerifySources(sources,CadDimensionAssociation.SourcesFor(dimension,expected,after.Association,db,tr,cancel),after.Association,tr,db,cancel);
 }
 /// <summary>
 /// Requires Flags 3 and exactly as many read-back points as were expected.
 /// </summary>
 private static void VerifyBound(CadDimensionAssociation.PointState[] expected,CadDimensionAssociation.Snapshot after){if(after.Flags!=3||after.Points.Length!=expected.Length)throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH","Native association is not active with both requested point references.",false,new{association=after.AssociationData,requested_roles=expected.Select(point=>point.Role).ToArray()});
  // Each expected role must match a read-back point with the same source ObjectId and snap, and a
  // measured point within 1e-7. SingleOrDefault throws if two read-back points share a role.
  foreach(var point in expected){var actual=after.Points.SingleOrDefault(item=>item.Role==point.Role);CadDimensionAssociation.Need(actual is not null&&actual.Source==point.Source&&actual.Snap==point.Snap&&actual.Evaluated.DistanceTo(point.Evaluated)<=1e-7,"Native association differs from the requested source ObjectId, snap or measured point.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");}}
 private static Result Outcome(ModifyArguments args,Binding[] bindings,CadDimensionAssociation.Snapshot[] after,WriteJob job,ReadContext context){
  // Refs follow binding order, so refs[index] pairs with after[index]. The after array must
  // therefore be in the same order as bindings.
  var refs=bindings.Select(binding=>new EntityRef(args.BridgeId,args.DocumentId,binding.Edit.Handles.Single())).ToArray();
  // Each change reports the operation's original index and the new token for the next request. It
  // also gives the association id and each distinct source id once.
  var changes=bindings.Select((binding,index)=>new DimensionAssociationChange(binding.Index,refs[index],after[index].Token,CadDimensionAssociation.Id(after[index].Association),after[index].Points.Select(point=>CadDimensionAssociation.Id(point.Source)).Distinct().ToArray(),["NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback."])).ToArray();
  // The receipt always says committed with rollback not guaranteed. Execute builds it twice: first
  // from the before snapshots for sizing, then from the read-back snapshots.
  return Result.Ok(job.OriginalRequestId,new DimensionAssociationOutput(args.OperationId,"committed",false,refs,[],[],[],"not_guaranteed",changes),context,["ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.","NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback."]);
 }
 /// <summary>
 /// Serializes the exact receipt with the wire JSON options and rejects it above 241664 bytes.
 /// </summary>
 private static void Bytes(Result result,Action cancel){cancel();CadDimensionAssociation.Need(JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length<=241664,"The complete association receipt exceeds actual transport bytes; reduce the group before writing.","RESPONSE_LIMIT_EXCEEDED");}
 internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log){
  // last names the stage reported on failure, and stagedNative marks that a mutation may have
  // begun. Together they decide between not_started and unknown.
  Teigha.DatabaseServices.Transaction? tr=null;bool stagedNative=false;string last="preparation";Exception? failure=null;
  // The first Bytes call sizes a receipt built from the before snapshots. An oversized batch is
  // therefore refused before any dimension is opened for write.
  try{var db=state.Document.Database;tr=db.TransactionManager.StartTransaction();var bindings=Resolve(args,db,tr,job.CheckCancellation);Bytes(Outcome(args,bindings,bindings.Select(binding=>binding.Before).ToArray(),job,context),job.CheckCancellation);var snapshots=new List<CadDimensionAssociation.Snapshot>();
   // The token is captured again once the dimension is open for write. stagedNative is set before
   // the native call, so a throw inside Post, Refresh or Detach is reported as unknown.
   foreach(var binding in bindings){job.CheckCancellation();var dimension=(Teigha.DatabaseServices.Dimension)tr.GetObject(binding.Id,Teigha.DatabaseServices.OpenMode.ForWrite);CadDimensionAssociation.Need(CadDimensionAssociation.Capture(dimension,db,tr,job.CheckCancellation,default).Token==binding.Before.Token,"Native association changed before mutation.","DIMENSION_ASSOCIATION_CHANGED");last="resident_native_association";stagedNative=true;
    // Any action other than associate or update takes the Detach branch.
    if(binding.Edit.Action=="associate_dimension")CadDimensionAssociation.Post(dimension,binding.Points,db,tr,job.CheckCancellation);else if(binding.Edit.Action=="update_dimension_association")CadDimensionAssociation.Refresh(dimension,binding.Before,db,tr,job.CheckCancellation);else CadDimensionAssociation.Detach(dimension,binding.Before,db,tr,job.CheckCancellation);
    // For detach, the association id from before the write is used for readback, here and in the
    // SourcesFor and VerifySources calls below. Other actions use the association read back.
    last="native_association_readback";var after=CadDimensionAssociation.Capture(dimension,db,tr,job.CheckCancellation,binding.Edit.Action=="detach_dimension_association"?binding.Before.Association:Teigha.DatabaseServices.ObjectId.Null);
    // Detach must leave Flags 0, and the other actions must show the requested binding. Only
    // update passes true to VerifyDefinition.
    if(binding.Edit.Action=="detach_dimension_association")CadDimensionAssociation.Need(after.Flags==0,"Native removal left active source-point association flags.","NATIVE_DIMENSION_ASSOCIATION_MISMATCH");else VerifyBound(binding.Points,after);CadDimensionAssociation.VerifyDefinition(binding.Before,after,binding.Edit.Action=="update_dimension_association");CadDimensionAssociation.Retained(binding.Before.Metadata,after.Metadata,after.Association,tr,db,job.CheckCancellation,binding.Before.Containers);CadDimensionAssociation.VerifySources(binding.Sources,CadDimensionAssociation.SourcesFor(dimension,binding.Points,binding.Edit.Action=="detach_dimension_association"?binding.Before.Association:after.Association,db,tr,job.CheckCancellation),binding.Edit.Action=="detach_dimension_association"?binding.Before.Association:after.Association,tr,db,job.CheckCancellation);snapshots.Add(after);}
   // The receipt is rebuilt from the read-back snapshots and sized again. RecordCommit follows
   // Commit, so CommittedResult is set only after the native commit returns.
   var outcome=Outcome(args,bindings,snapshots.ToArray(),job,context);Bytes(outcome,job.CheckCancellation);last="native_commit";job.BeginCommit();tr.Commit();job.RecordCommit(outcome);
  }catch(Exception error){failure=error;}
  // Dispose runs on success and failure alike. Its exception is kept rather than thrown, so a
  // recorded commit can still be returned.
  Exception? cleanup=null;try{tr?.Dispose();}catch(Exception error){cleanup=error;}
  // A recorded commit takes precedence over any later failure. A cleanup error only adds a
  // warning, and the amended receipt is recorded again.
  if(job.CommittedResult is{} committed){if(cleanup is not null){committed=committed with{warnings=[.. committed.warnings,"POST_COMMIT_CLEANUP_FAILED: Native association commit is recorded; inspect current dimensions before another mutation."]};job.RecordCommit(committed);}return committed;}
  // A throw inside Refresh leaves stagedNative true, giving WRITE_OUTCOME_UNKNOWN with status
  // unknown, stage resident_native_association and the real code as cause. A token mismatch in
  // Resolve instead returns its own code with not_started. The 2048-byte cap applies to
  // native_message in the details.
  var code=failure is DomainException domain?domain.Error.code:failure is OperationCanceledException?"CANCELLED":"NATIVE_DIMENSION_ASSOCIATION_FAILED";var unknown=stagedNative||cleanup is not null;var message=failure?.Message;if(message is not null&&System.Text.Encoding.UTF8.GetByteCount(message)>2048)message="Native message exceeds2048 diagnostic bytes.";
  // Both fixed warnings are attached to every error result, whatever its status.
  return job.Error(unknown?"WRITE_OUTCOME_UNKNOWN":code,unknown?"Native association mutation started or cleanup failed; outcome remains unverified. Preserve the exact request, refresh current state and do not retry with a new operation_id.":failure?.Message??"Native association did not complete.",unknown?"unknown":"not_started",context,new{cause=code,stage=last,native_details=(object?)(failure as DomainException)?.Error.details,native_status=(failure as Teigha.Runtime.Exception)?.ErrorStatus.ToString(),native_message=message,cleanup_error=cleanup?.GetType().Name}) with{warnings=["ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.","NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback."]};
 }
}
