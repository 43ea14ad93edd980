/*
 * Edits solid bodies in place and checks that their stored identity survives the edit. For a
 * replacement, Prepare takes JSON snapshots of both bodies' root data and of the source geometry
 * into a Plan. Apply compares the source against that Plan again, clones it and hands the target
 * over to the clone. Verify reopens both bodies in a new transaction and compares them with the
 * Plan. The slicer cuts a body with a plane and returns the split-off half. The stock editor
 * captures a body's preserved state, shells or offsets it, then compares that state and measures
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.BoundaryRepresentation;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using static NanoCADBridge.NativeOwnedMetadata;

namespace NanoCADBridge;

internal static class CadSolidReplacement
{
    /// <summary>
    /// Throws DomainException carrying the given code when the condition is false; callers that
    /// pass no code get the replacement-mismatch code.
    /// </summary>
    private static void Need(bool ok, string message, string code = "NATIVE_SOLID_REPLACEMENT_MISMATCH")
    {
        if (!ok) throw new DomainException(code, message);
    }
    /// <summary>
    /// A null id becomes JSON null instead of a handle string, so an absent owner or extension
    /// dictionary still compares equal between snapshots.
    /// </summary>
    private static string? Handle(ObjectId id) => id.IsNull ? null : Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// Apply and Verify compare this snapshot as raw JSON text, so NumChanges is part of it and any
    /// recorded modification of the source counts as a change.
    /// </summary>
    private static JsonElement Geometry(Solid3d body)
    {
        var bounds = body.GeometricExtents;
        var mass = body.MassProperties;
        return Wire.Element(new
        {
            volume = mass.Volume,
            min = new[] { bounds.MinPoint.X, bounds.MinPoint.Y, bounds.MinPoint.Z },
            max = new[] { bounds.MaxPoint.X, bounds.MaxPoint.Y, bounds.MaxPoint.Z },
            centroid = new[] { mass.Centroid.X, mass.Centroid.Y, mass.Centroid.Z },
            body.NumChanges
        });
    }
    /// <summary>
    /// The snapshot covers identity, owner, extension dictionary, reactors in enumeration order,
    /// XData through Buffer under a shared budget, and owned records from Capture. Calls cancel
    /// once for each reactor.
    /// </summary>
    private static JsonElement Root(Solid3d body, Transaction tx, Action cancel)
    {
        var budget = new ModelInventoryBudget(cancel);
        using var xdata = body.XData;
        using var reactors = body.GetPersistentReactorIds();
        var reactorHandles = new List<string?>();
        foreach (ObjectId id in reactors) { cancel(); reactorHandles.Add(Handle(id)); }
        var result = Wire.Element(new
        {
            handle = Handle(body.ObjectId), owner = Handle(body.OwnerId), extension = Handle(body.ExtensionDictionary),
            body.HasFields, body.RecordHistory, body.ShowHistory,
            layer_handle = Handle(body.LayerId), display = EntityAdapter.StoredProperties(body),
            xdata = xdata is null ? null : Buffer(xdata, cancel, budget.Add<object>), reactors = reactorHandles,
            owned = Capture(body, tx, cancel, true)
        });
        // Passes the finished snapshot to the serialized-size check, with a fixed limit, before
        // returning it.
        SerializedCapacity.Check(result, 229376L, cancel);
        return result;
    }
    /// <summary>
    /// Apply and Verify compare the JSON fields by raw text, so Root and Geometry must emit the
    /// same property order and formatting each time they run.
    /// </summary>
    internal sealed record Plan(ObjectId Target, ObjectId Source, JsonElement TargetRoot, JsonElement SourceRoot,
        JsonElement SourceGeometry, bool HasAssocManager);
    internal static Plan Prepare(SolidReplacement edit, Database db, Transaction tx, ObjectId target, ObjectId source, Action cancel)
    {
        // Rejects a body that would replace itself before either object is opened.
        cancel(); Need(target != source, "Replacement source and target cannot share an identity.");
        var targetBody = (Solid3d)tx.GetObject(target, OpenMode.ForRead);
        var sourceBody = (Solid3d)tx.GetObject(source, OpenMode.ForRead);
        // Both bodies go through CheckSource, but only the source's returned flag is used; if it
        // is true, the source is rejected below.
        CadSolidEditor.CheckSource(targetBody, db, cancel);
        bool modelBody = CadSolidEditor.CheckSource(sourceBody, db, cancel);
        using var xdata = sourceBody.XData; using var reactors = sourceBody.GetPersistentReactorIds();
        // Preserve only the target's committed records. No source ownership/data/reactor or
        // normalized definition is accepted, merged or transferred.
        Need(!modelBody && !sourceBody.HasFields && sourceBody.ExtensionDictionary.IsNull && reactors.Count == 0 && (xdata is null || xdata.AsArray().Length == 0),
            "Replacement input must be a plain direct shape without owned source data or documentation; source ownership is not transferred.", "UNSUPPORTED_SOLID_DEPENDENCIES");
        // The roots are captured only after the dependency check, so a source that carries data
        // never reaches a Plan.
        var targetRoot = Root(targetBody, tx, cancel); var sourceRoot = Root(sourceBody, tx, cancel);
        // True when any owned record of the target has an assoc_manager_observation property.
        bool assoc = targetRoot.GetProperty("owned").EnumerateArray().Any(record => record.TryGetProperty("assoc_manager_observation", out _));
        return new Plan(target, source, targetRoot, sourceRoot, Geometry(sourceBody), assoc);
    }
    /// <summary>
    /// The caller's owned list holds the clone while the checks run, so the caller still has it if
    /// a check throws. It leaves the list only just before the hand-over.
    /// </summary>
    internal static void Apply(Plan plan, Solid3d target, Transaction tx, Action cancel, List<Entity> owned)
    {
        cancel(); var source = (Solid3d)tx.GetObject(plan.Source, OpenMode.ForRead);
        // Recomputes both source snapshots; any difference since Prepare, even a changed
        // NumChanges alone, stops the edit before cloning.
        Need(plan.SourceRoot.GetRawText() == Root(source, tx, cancel).GetRawText() && plan.SourceGeometry.GetRawText() == Geometry(source).GetRawText(),
            "Replacement input changed before writing.", "NATIVE_SOLID_REPLACEMENT_SOURCE_CHANGED");
        // The clone must be a detached, distinct body. An observed alias must not be adopted
        // as an independent clone and must not be disposed as though it were.
        var replacement = source.Clone() as Solid3d;
        // The clone must be exactly Solid3d, have no object id or owner, and have a nonzero native
        // pointer that differs from both the source's and the target's.
        if (replacement is null || replacement.GetType() != typeof(Solid3d) || !replacement.ObjectId.IsNull || !replacement.OwnerId.IsNull ||
            replacement.UnmanagedObject == IntPtr.Zero || replacement.UnmanagedObject == source.UnmanagedObject || replacement.UnmanagedObject == target.UnmanagedObject)
        {
            // Only finalization is suppressed here; the object is neither disposed nor added to
            // owned.
            if (replacement is not null) GC.SuppressFinalize(replacement);
            throw new DomainException("UNSAFE_NATIVE_CLONE", "Native replacement clone did not prove a detached distinct exact body; an unsafe alias was not adopted or disposed.");
        }
        // The clone is added before the remaining checks, so a failure below leaves it with the
        // caller.
        owned.Add(replacement);
        CadSolidEditor.CheckGeometry(replacement, cancel);
        using (var copiedReactors = replacement.GetPersistentReactorIds())
            Need(copiedReactors.Count == 0 && replacement.ExtensionDictionary.IsNull && !replacement.HasFields,
                "The detached input contains source-owned data; no hand-over was attempted.", "UNSAFE_NATIVE_CLONE");
        // Copies the target's entity properties, such as layer and color, onto the clone before it
        // takes the target's place.
        replacement.SetPropertiesFrom(target);
        cancel();
        // Once the hand-over makes the clone database-resident, neither the caller's list nor the
        // finalizer may release it, so both are detached first.
        owned.Remove(replacement);
        GC.SuppressFinalize(replacement);
        // HandOverTo gives the clone the target's database identity; the two true flags keep XData
        // and the extension dictionary.
        target.HandOverTo(replacement, true, true); // target retains exact identity and empty graph
    }
    /// <summary>
    /// Runs in its own transaction, so it reads the bodies as they stand after Apply rather than
    /// through Apply's open objects.
    /// </summary>
    internal static void Verify(Plan plan, Database db, Action cancel)
    {
        using var tx = db.TransactionManager.StartTransaction();
        cancel();
        var target = tx.GetObject(plan.Target, OpenMode.ForRead) as Solid3d;
        var source = tx.GetObject(plan.Source, OpenMode.ForRead) as Solid3d;
        Need(target is not null && source is not null && target.GetType() == typeof(Solid3d) && source.GetType() == typeof(Solid3d),
            "Replacement lost a native body identity.");
        CadSolidEditor.CheckGeometry(target!, cancel);
        // The target's handle, owner, XData, reactors and owned records must match the Prepare
        // snapshot exactly.
        Need(plan.TargetRoot.GetRawText() == Root(target!, tx, cancel).GetRawText(), "Native hand-over changed retained root data or dependencies.");
        Need(plan.SourceRoot.GetRawText() == Root(source!, tx, cancel).GetRawText() && plan.SourceGeometry.GetRawText() == Geometry(source!).GetRawText(),
            "Replacement changed the original source.", "NATIVE_SOLID_REPLACEMENT_SOURCE_CHANGED");
        // NumChanges is left out, and the four values use ModelParameterSnapshot.Equivalent rather
        // than raw text; for example, a source volume of 12.5 requires the target's volume to be
        // equivalent to 12.5.
        var after = Geometry(target!); foreach (string name in new[] { "volume", "min", "max", "centroid" })
            Need(ModelParameterSnapshot.Equivalent(plan.SourceGeometry.GetProperty(name), after.GetProperty(name)),
                "Replacement body differs from the committed source geometry observation.");
    }
}

internal static class CadSolidSlicer
{
    /// <summary>
    /// With its second argument true, Slice returns the other half as a new solid while source
    /// keeps the remaining side. Only the returned half belongs to the caller.
    /// </summary>
    internal static Solid3d Apply(Solid3d source, SliceSolidSpec spec, Action cancel)
    {
        cancel(); using var plane = new Plane(new Point3d(spec.PlaneOrigin.X, spec.PlaneOrigin.Y, spec.PlaneOrigin.Z),
            new Vector3d(spec.PlaneNormal.X, spec.PlaneNormal.Y, spec.PlaneNormal.Z));
        Solid3d upper = null!;
        try
        {
            upper = source.Slice(plane, true);
            // A null result, or an empty body on either side, means the plane missed the solid or
            // only touched it.
            if (upper is null || upper.IsNull || source.IsNull)
                throw new DomainException("PLANE_DOES_NOT_SPLIT_SOLID", "The plane did not produce two nonempty solid sides.");
            // The new half takes the source's entity properties, so both pieces share layer and
            // display settings.
            upper.SetPropertiesFrom(source);
            CadSolidEditor.CheckGeometry(source, cancel); CadSolidEditor.CheckGeometry(upper, cancel);
            return upper;
        }
        catch
        {
            // Any failure disposes the new half and rethrows; source stays with the caller and may
            // already be cut.
            upper?.Dispose();
            throw;
        }
    }
}

internal static class CadSolidStockEditor
{
    /// <summary>
    /// Returns valid as null when the modeler cannot run the BRep check, and throws when the check
    /// reports false.
    /// </summary>
    internal static SolidStockGeometry Measure(Solid3d body, Action cancel)
    {
        CadSolidEditor.CheckGeometry(body, cancel); var extents = body.GeometricExtents;
        bool? valid; cancel();
        using var brep = new Brep(body);
        // The error status is matched by name; only these two statuses become null, and any other
        // failure propagates.
        try { valid = brep.CheckEntity(); } catch (Teigha.Runtime.Exception ex) when (ex.ErrorStatus.ToString() is "NotImplemented" or "NotImplementedYet") { valid = null; }
        cancel(); if (valid == false) throw new DomainException("INVALID_GEOMETRY", "Native BRep validation reports an invalid direct wall/stock result.");
        return new SolidStockGeometry(body.MassProperties.Volume,
            new SolidStockBounds(new[] { extents.MinPoint.X, extents.MinPoint.Y, extents.MinPoint.Z },
            new[] { extents.MaxPoint.X, extents.MaxPoint.Y, extents.MaxPoint.Z }), valid,
            valid is null ? "Native BRep validation is not implemented for this modeler; finite nonempty geometry and root preservation are observed." : null);
    }
    internal static JsonElement RootState(Solid3d body, Action cancel) => Preserved(body, cancel);

    /// <summary>
    /// Unlike Root, this snapshot uses ObjectId strings and records the XData type codes and
    /// values. The reactors are sorted ordinally, so their enumeration order cannot cause a
    /// mismatch.
    /// </summary>
    private static JsonElement Preserved(Solid3d body, Action cancel)
    {
        cancel(); using var reactors = body.GetPersistentReactorIds(); using var xdata = body.XData;
        var reactorRecords = new List<string>(); foreach (ObjectId id in reactors) { cancel(); reactorRecords.Add(id.ToString()); }
        var xdataRecords = new List<object?>(); var xdataBudget = new ModelInventoryBudget(cancel);
        // Each XData entry is charged to the budget before it is kept, and the whole result is
        // charged after it.
        if (xdata is not null) foreach (TypedValue item in xdata.AsArray()) { cancel(); var value = new { code = item.TypeCode, value = Value(item.Value) }; xdataBudget.Add(value); xdataRecords.Add(value); }
        var result = Wire.Element(new
        {
            native_type = body.GetType().FullName, identity = body.ObjectId.ToString(), owner = body.OwnerId.ToString(),
            layer = body.LayerId.ToString(), linetype = body.LinetypeId.ToString(), material = body.MaterialId.ToString(), display = EntityAdapter.StoredProperties(body),
            body.RecordHistory, body.ShowHistory,
            body.HasFields, extension_dictionary = body.ExtensionDictionary.ToString(),
            reactors = reactorRecords.OrderBy(static value => value, StringComparer.Ordinal).ToArray(),
            xdata = xdataRecords
        });
        xdataBudget.Add(result);
        return result;
    }
    /// <summary>
    /// The root state must match before the body is measured, so a changed identity is reported
    /// ahead of any geometry.
    /// </summary>
    private static SolidStockGeometry Verify(JsonElement before, Solid3d body, Action cancel)
    {
        CadSolidEditor.CheckGeometry(body, cancel);
        if (!ModelParameterSnapshot.Equivalent(before, Preserved(body, cancel)))
            throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Native wall/stock editing changed the body root identity, display, XData or dependency identities.");
        return Measure(body, cancel);
    }
    /// <summary>
    /// Removes the selected faces when any are given; otherwise builds a closed shell by offsetting
    /// and subtracting.
    /// </summary>
    internal static SolidStockGeometry Shell(SolidFinishingCopySpec spec, Solid3d body, SubentityId[] removed, Action cancel)
    {
        var before = Preserved(body, cancel); cancel();
        double offset = SolidShellSide.NativeOffset(spec.ShellSide, spec.Size);
        if (removed.Length > 0)
        {
            body.ShellBody(removed, offset);  // remove selected faces and hollow at offset
        }
        else
        {
            using var copy = (Solid3d)body.Clone();
            // The clone must not be database-resident, because the subtraction below consumes it.
            if (!copy.ObjectId.IsNull) throw new DomainException("OBJECT_IDENTITY_MISMATCH", "Closed-shell offset requires an independent detached clone of the original solid.");
            cancel();
            // The sign of the offset decides which body moves. For -2, the copy shrinks by 2 and
            // body minus copy leaves a 2-thick wall inside the original surface. For 2, body grows
            // by 2 and subtracting the unchanged copy leaves the wall outside.
            if (offset < 0) { copy.OffsetBody(offset); cancel(); CadSolidEditor.CheckGeometry(copy, cancel); }
            else { body.OffsetBody(offset); cancel(); CadSolidEditor.CheckGeometry(body, cancel); }
            // BooleanOperation leaves copy empty, and the using block disposes its wrapper.
            body.BooleanOperation(BooleanOperationType.BoolSubtract, copy);  // closed-shell difference
            cancel();
        }
        return Verify(before, body, cancel);
    }
    internal static (SolidStockGeometry Before, SolidStockGeometry After) Offset(SolidOffsetEdit spec, Solid3d body, EntityRef reference, Action cancel)
    {
        // Captures the topology with no token-based cancellation and relies on the cancel callback
        // instead.
        var topology = Wire.Element(SolidTopologyReader.Capture(body, reference, System.Threading.CancellationToken.None, cancel));
        // The spec's token must equal the one just computed, so an offset planned against an older
        // topology never runs.
        if (topology.GetProperty("snapshot_token").GetString() != spec.TopologyToken) throw new DomainException("STALE_TOPOLOGY", "Reacquire the direct body's current topology before its whole-body offset.");
        // The geometry and root state are taken before the edit so that Verify and the result can
        // compare against them.
        var before = Measure(body, cancel); var beforeState = Preserved(body, cancel); cancel();
        body.OffsetBody(spec.Distance); // whole-body grow/shrink
        var after = Verify(beforeState, body, cancel); return (before, after);
    }
    internal static SolidStockChange ShellChange(int index, SolidFinishingEditSpec spec, EntityRef source,
        SolidStockGeometry before, SolidStockGeometry after)
    {
        // Recomputes the offset the same way Shell does, so the reported value matches the applied
        // one.
        double offset = SolidShellSide.NativeOffset(spec.ShellSide, spec.Size);
        return new SolidStockChange(index, spec.Kind, source, spec.Subentities.Length == 0 ? "closed_shell" : "removed_opening_faces",
            spec.ShellSide, offset, spec.Subentities, before, after,
            "actual whole-body WCS bounds and native volume; no general wall-thickness or clearance measurement",
            spec.Subentities.Length == 0 ? "native_offset_difference" : "native_shell_body");
    }

    /// <summary>
    /// The direction follows the sign: a positive distance is "outward" and zero or below is
    /// "inward", so a distance of 0 is reported as inward.
    /// </summary>
    internal static SolidStockChange OffsetChange(int index, SolidOffsetEdit spec, EntityRef source,
        SolidStockGeometry before, SolidStockGeometry after) => new(index, spec.Operation, source, "whole_body_offset",
            spec.Distance > 0 ? "outward" : "inward", spec.Distance, Array.Empty<string>(), before, after,
            "actual whole-body WCS bounds and native volume; no general wall-thickness or clearance measurement",
            "native_offset_body");
}
