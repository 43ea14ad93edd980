/*
 * Changes the cut line of one existing native Section and regenerates every drawing view linked to
 * it, then returns a receipt or an error. Execute first builds a plan inside a short transaction
 * and measures a worst-case receipt against the transport limit. It then builds the plan again and
 * requires the drawing state to match before an undo point is started. After the vertices are set
 * and the section and views are updated, the state is read and verified twice: once before commit
 * begins and once after the undo point is closed. The final receipt is built from that last
 * reading and recorded before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Multicad.DatabaseServices;
using Multicad.Geometry;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadSectionCutWriter
{
    const string Warning="NATIVE_SECTION_CUT_CHANGED: The same native Section and complete retained view group were regenerated with the explicit cut line. Each view retains its selected Model sources. Section-global processing IDs are configuration-derived, not a selected-source ownership promise. Inspect the useful section and relevant dimensions through MCP. Recovery and Undo are not guaranteed.";
    /// <summary>
    /// Added only when Geometry reports that at least one view projection was empty or could not be
    /// read.
    /// </summary>
    const string ProjectionWarning="SECTION_PROJECTION_EMPTY_OR_UNOBSERVED: A retained projection is empty or its native geometry reader is unavailable. The requested cut and healthy identities/settings/source/tree state are verified; an empty cut can be valid outside material. Inspect current get_drawing_views geometry and the affected drawing before relying on displayed cut content.";
    const string RollbackWarning="ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.";

    /// <summary>
    /// Selects this writer when any operation in the request is a section-cut edit.
    /// </summary>
    internal static bool Handles(StructureWriteArguments args)=>args.Operations.Any(edit=>edit is SetSectionViewCut);

    internal static void Preflight(StructureWriteArguments args,DocumentState state,Transaction tx,Action cancel)
    {
        // Runs the same admission preparation that Execute repeats, so checks that only read state
        // can reject a request before it is queued.
        CadSectionCutState.Prepare(args,state,tx,cancel,true);
    }

    /// <summary>
    /// Builds the success receipt: the Section first, then one change per retained view, all tagged
    /// with the first operation's name. Each view's change entry comes from
    /// CadDrawingViewLifecycleState.Change under the given transaction.
    /// </summary>
    private static Result Outcome(
        CadSectionCutState.Plan plan,
        StructureWriteArguments args,
        WriteJob job,
        ReadContext context,
        Transaction tx,
        Action cancel,
        bool projectionUnobserved=false)
    {
        var section=new EntityRef(
            args.BridgeId,
            args.DocumentId,
            Validation.NormalizeHandle(plan.Section.Entity.Handle.ToString()));
        var views=plan.Views.Select(view=>CadDrawingViewLifecycleState.Change(view,plan.Drawing,tx,args,cancel)).ToArray();
        var changes=new List<StructureChange>{
            new(0,args.Operations[0].Operation,section,"section",plan.Section.Native.Name,false,null)
        };
        changes.AddRange(plan.Views.Select(view=>new StructureChange(
            0,
            args.Operations[0].Operation,
            new EntityRef(
                args.BridgeId,
                args.DocumentId,
                Validation.NormalizeHandle(view.Entity.Handle.ToString())),
            "drawing_view",
            view.Native.Name,
            false,
            null)));
        // The section metadata must hold "top_source_ids" as an array of strings, or JsonElement
        // throws before any receipt exists.
        var ids=plan.Section.Metadata.GetProperty("top_source_ids")
            .EnumerateArray()
            .Select(value=>value.GetString())
            .ToArray();
        // Reports the count of those IDs and an uppercase hex SHA-256 over their JSON form. Three
        // IDs give 3 and a 64-character digest, so the inventory can be compared without listing
        // it.
        var selected=new SectionCutChange(
            0,
            section,
            plan.Section.Native.ID.ToString(),
            plan.Section.Token,
            views.Select(view=>view.view_ref).ToArray(),
            ids.Length,
            Convert.ToHexString(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(ids,Wire.Json))),
            "actual_global_section_processing_inventory_separate_from_retained_view_selected_sources");
        return Result.Ok(
            job.OriginalRequestId,
            new SectionCutOutput(
                args.OperationId,
                "committed",
                false,
                changes.ToArray(),
                "not_guaranteed",
                views,
                new[]{selected}),
            context,
            projectionUnobserved
                ?new[]{RollbackWarning,Warning,ProjectionWarning}
                :new[]{RollbackWarning,Warning});
    }

    /// <summary>
    /// Fails with RESPONSE_LIMIT_EXCEEDED when the serialized receipt is over 245760 bytes, which
    /// is 240 × 1024.
    /// </summary>
    private static void Bytes(Result result,Action cancel)
    {
        cancel();
        CadSectionCutState.Require(
            JsonSerializer.SerializeToUtf8Bytes(result,Wire.Json).Length<=245760,
            "RESPONSE_LIMIT_EXCEEDED",
            "Complete Section/view receipt exceeds actual transport bytes; no CAD object count limit is imposed.");
    }

    /// <summary>
    /// Returns true if any view's geometry read threw a Teigha or NotSupportedException, or
    /// returned null or no rows. The loop still checks the remaining views, and none of these cases
    /// is treated as a failure.
    /// </summary>
    private static bool Geometry(CadSectionCutState.Plan plan,Action cancel)
    {
        var unknown=false;
        foreach(var view in plan.Views)
        {
            cancel();
            List<EntityGeometry> rows;
            try
            {
                rows=view.Native.GetViewGeometry(true,0);
            }
            catch(Teigha.Runtime.Exception)
            {
                cancel();
                unknown=true;
                continue;
            }
            catch(NotSupportedException)
            {
                cancel();
                unknown=true;
                continue;
            }
            try
            {
                if(rows is null || rows.Count<=0)unknown=true;
            }
            finally
            {
                // Rows are disposed through reference-distinct objects, so the same row listed
                // twice is disposed only once, even when the count check throws.
                if(rows is not null)
                    foreach(var row in rows.Cast<object>().Distinct(ReferenceEqualityComparer.Instance))
                        if(row is IDisposable owned)owned.Dispose();
            }
        }
        return unknown;
    }

    internal static Result Execute(StructureWriteArguments args,DocumentState state,WriteJob job,ReadContext context,JsonLog log)
    {
        CadSectionCutState.Plan? plan=null;
        McUndoPoint? tracker=null;
        var started=false;
        var stage="preparation";
        // The field is cleared before Stop, so a second call from the catch block after a
        // successful close does nothing. Dispose runs even if Stop throws.
        void Close()
        {
            var current=tracker;
            tracker=null;
            if(current is null)return;
            try{current.Stop();}
            finally{current.Dispose();}
        }
        // The stage name is kept for the error detail, so a failure reports the last checkpoint it
        // passed.
        void Trace(string next)
        {
            stage=next;
            log.Write(job.Operation,job.OriginalRequestId,"section_cut_checkpoint",0L,next,job.OperationId);
        }
        // Each reading gets its own transaction, which is disposed as soon as Prepare returns.
        CadSectionCutState.Plan Current(bool admission)
        {
            using var transaction=state.Document.Database.TransactionManager.StartTransaction();
            return CadSectionCutState.Prepare(args,state,transaction,job.CheckCancellation,admission);
        }
        try
        {
            using(var transaction=state.Document.Database.TransactionManager.StartTransaction())
            {
                plan=CadSectionCutState.Prepare(args,state,transaction,job.CheckCancellation,true);
                // The trial receipt is measured with the projection warning included, so the
                // largest form is rejected before any edit and reported as not_started.
                Bytes(Outcome(plan,args,job,context,transaction,job.CheckCancellation,true),job.CheckCancellation);
            }
            // A second admission reading must match the first in token, context, layouts,
            // entities, sections, view metadata and body fields. Otherwise the edit stops with
            // PRECONDITION_FAILED before tracking.
            var held=Current(true);
            CadSectionCutState.Require(
                plan!.Section.Token==held.Section.Token
                    &&CadSectionCutState.Same(plan.Drawing.Context,held.Drawing.Context)
                    &&CadSectionCutState.Same(plan.Drawing.Layouts,held.Drawing.Layouts)
                    &&CadSectionCutState.Same(plan.Drawing.Entities,held.Drawing.Entities)
                    &&CadSectionCutState.Same(plan.Drawing.Sections,held.Drawing.Sections)
                    &&CadSectionCutState.Same(
                        Wire.Element(plan.Drawing.Views.Select(view=>view.Metadata)),
                        Wire.Element(held.Drawing.Views.Select(view=>view.Metadata)))
                    &&CadSectionCutState.Same(
                        Wire.Element(plan.Drawing.Bodies.Select(body=>new{body.Id,body.Entity,body.Model,body.Geometry,body.Contents,body.Last,body.Nodes})),
                        Wire.Element(held.Drawing.Bodies.Select(body=>new{body.Id,body.Entity,body.Model,body.Geometry,body.Contents,body.Last,body.Nodes}))),
                "PRECONDITION_FAILED",
                "Native Section/view or drawing state changed before tracking.");
            job.CheckCancellation();
            tracker=new McUndoPoint(false);
            tracker.Start();
            // From here on any failure is reported as an unknown outcome, because the document may
            // already be partly changed.
            started=true;
            Trace("native_set_vertices");
            var section=plan.Section.Native;
            // Both directions are captured before the vertices change and written back afterwards,
            // so they end as they were before the edit.
            var vertical=section.VerticalDirection;
            var viewing=section.ViewingDirection;
            CadSectionCutState.Require(
                section.SetVertices(plan.Edit.SectionLine.Select(point=>new Point3d(point.X,point.Y,point.Z)).ToArray()),
                "SECTION_UPDATE_FAILED",
                "Native resident Section rejected the explicit cut line.");
            section.ViewingDirection=viewing;
            section.VerticalDirection=vertical;
            section.DbEntity.Update();
            // Objects are updated once after the section and again after every view has been
            // updated.
            McObjectManager.UpdateAll();
            foreach(var view in plan.Views)
            {
                job.CheckCancellation();
                view.Native.DbEntity.Update();
            }
            McObjectManager.UpdateAll();
            Trace("native_update_returned");
            // Later readings use admission false and are verified against the original plan, not
            // against each other.
            var after=Current(false);
            CadSectionCutState.Verify(plan,after,job.CheckCancellation);
            var projectionUnknown=Geometry(after,job.CheckCancellation);
            Trace("cut_and_links_verified");
            // Commit begins before the undo point closes, and the state is verified again
            // afterwards, so the receipt describes the state left after tracking ends.
            job.BeginCommit();
            Close();
            after=Current(false);
            CadSectionCutState.Verify(plan,after,job.CheckCancellation);
            using var committing=state.Document.Database.TransactionManager.StartTransaction();
            // The receipt comes from the post-edit reading, with the projection flag measured
            // before commit.
            var result=Outcome(after,args,job,context,committing,job.CheckCancellation,projectionUnknown);
            Bytes(result,job.CheckCancellation);
            // Once the commit is recorded, a later exception returns this recorded result instead
            // of an error.
            job.RecordCommit(result);
            Trace("commit_recorded");
            return result;
        }
        catch(Exception ex)
        {
            var committed=job.CommittedResult;
            if(committed is not null)return committed;
            Exception? closeError=null;
            // A failure to close the tracker also makes the outcome unknown, even if editing never
            // started.
            try{Close();}catch(Exception exception){closeError=exception;}
            var unknown=started||closeError is not null;
            // A domain error keeps its own code, and a cancellation maps to CANCELLED. For
            // example, a changed drawing before tracking yields PRECONDITION_FAILED with
            // "not_started".
            var code=ex is DomainException domain?domain.Error.code:ex is OperationCanceledException?"CANCELLED":"SECTION_CUT_FAILED";
            var text=ex.Message;
            // The message is cut to 512 characters so a long native error cannot make the error
            // receipt too large.
            if(text.Length>512)text=text[..512];
            // For an unknown outcome, fixed guidance replaces the message while the detail keeps
            // the cause and the text. In every error, the warnings are replaced by the rollback
            // warning alone.
            return job.Error(
                unknown?"WRITE_OUTCOME_UNKNOWN":code,
                unknown?"Native retained cut editing started but remains unverified. Inspect the same Section/views and source body state before another write; preserve the exact request and do not repeat it with a new operation_id.":text,
                unknown?"unknown":"not_started",
                context,
                new{
                    cause=code,
                    stage,
                    message=text,
                    section_id=plan?.Edit.SectionId,
                    view_ids=plan?.Views.Select(view=>view.Id.ToString()).ToArray(),
                    cleanup_error=closeError?.GetType().Name
                })with{warnings=new[]{RollbackWarning}};
        }
    }
}
