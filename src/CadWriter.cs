/*
 * Validates and performs one remote write against the active drawing in two passes. Preflight runs
 * every check and every resolution inside a transaction that is never committed. Execute runs
 * Preflight again under the bound document state. It then either hands the request to the first
 * specialised writer whose Handles accepts it, or builds, previews, applies and commits the change
 * itself. Checks that need committed, readable objects are chained into a delegate that runs only
 * after the transaction is disposed, and the flags writeStarted, commitAttempted and
 * recoveryNotGuaranteed decide whether a failure is reported as not started, rolled back or
 * unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HostMgd.ApplicationServices;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge
{
    /// <summary>
    /// Holds the bridge lifetime id, the document registry and the log used by both passes. An
    /// instance is tied to the thread that constructs it, and every write must run on that thread.
    /// </summary>
    internal sealed class CadWriter
    {
        /// <summary>
        /// Bridge lifetime id. Preflight refuses requests whose BridgeId differs, and the id is
        /// stamped into every returned EntityRef and ReadContext.
        /// </summary>
        private readonly string _instance;
        private readonly DocumentRegistry _documents;
        private readonly JsonLog _log;
        /// <summary>
        /// Captured by the field initializer, so it holds the thread that runs the constructor;
        /// Preflight compares every call against it.
        /// </summary>
        private readonly int _uiThread = Environment.CurrentManagedThreadId;

        public CadWriter(string instance, DocumentRegistry documents, JsonLog log)
        { _instance = instance; _documents = documents; _log = log; }

        /// <summary>
        /// Runs every pre-write check in a fixed order, host-level checks first: thread, bridge id,
        /// host window, active document, busy command, document identity, revision, read-only,
        /// units, then per-request resolution. insideCommand true skips only the busy-command test.
        /// bound, when given, must be the very same registry object, not merely one with the same
        /// id. Returns the registry state so the caller reuses it for context and writing.
        /// </summary>
        public DocumentState Preflight(IWriteArguments args, bool insideCommand,
            DocumentState? bound = null, Action? cancel = null)
        {
            // Tested first because every later step touches host objects, so a call from another
            // thread fails before reaching any of them.
            if (Environment.CurrentManagedThreadId != _uiThread)
                throw new DomainException("UI_THREAD_MISMATCH", "Write access requires the host UI thread.", false);
            if (args.BridgeId != _instance) throw new DomainException("BRIDGE_UNAVAILABLE", "Request addresses another bridge lifetime.", false);
            // HOST_BUSY passes true as the third argument, as do the busy-command case and
            // STALE_DOCUMENT; every other refusal in this method passes false.
            if (!HostReadGate.IsWindowAvailable())
                throw new DomainException("HOST_BUSY", "The host window is unavailable or disabled by a dialog.", true);
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new DomainException("NO_DOCUMENT", "No active document.", false);
            if (!insideCommand && HostReadGate.IsBusy(doc))
                throw new DomainException("HOST_BUSY", "Finish the active command before writing.", true);

            // The registry state is looked up from the host's active document, so a request naming
            // any other document fails the identity test that follows.
            var state = _documents.Get(doc);
            // The error code depends on whether the requested id is still open. A document that is
            // open but not active gets DOCUMENT_NOT_ACTIVE, and a closed one gets DOCUMENT_CLOSED.
            // A state that matches by id but is a different object than bound fails here with the
            // same choice of code.
            if (state.Id != args.DocumentId || (bound is not null && !ReferenceEquals(state, bound)))
                throw new DomainException(_documents.IsOpen(args.DocumentId)
                    ? "DOCUMENT_NOT_ACTIVE" : "DOCUMENT_CLOSED",
                    "Requested document is no longer the active open document.", false);
            // Revision must match exactly, so any difference, older or newer, counts as stale.
            // Example: expected 7 while the registry holds 8 gives STALE_DOCUMENT.
            if (state.Revision != args.ExpectedRevision)
                throw new DomainException("STALE_DOCUMENT", "Document changed since expected_revision.", true);
            // Read-only is tested before units, so a read-only inch drawing reports
            // DOCUMENT_READ_ONLY. In the units test, All returns true on an empty list, so a
            // ModifyArguments with no operations is exempt. A mixed list such as erase plus move
            // is not exempt and fails with UNSUPPORTED_UNITS in an inch drawing.
            if (doc.IsReadOnly) throw new DomainException("DOCUMENT_READ_ONLY", "The document is read-only.", false);
            // Erase, property, display and layer-setting edits alter no coordinate
            // value and are independent of drawing units. Every geometry or text
            // create/modify requires Millimeters so no size meaning is silently changed.
            if ((args is not ModifyArguments modifySettings ||
                !modifySettings.Operations.All(op => op is EraseSpec or PropertiesSpec
                or ModelSketchVisibilitySpec)) &&
                (args is not StructureWriteArguments structureSettings ||
                !StructureWriteValidation.IsSettingsOnly(structureSettings.Operations)) &&
                doc.Database.Insunits != UnitsValue.Millimeters)
                throw new DomainException("UNSUPPORTED_UNITS",
                    "Geometry and dimensional size writes require Millimeters; no implicit scaling is performed. Display/layer settings and erase do not convert coordinates.", false);
            // Opened only to read and resolve and never committed here. Its disposal at the end of
            // the method discards everything opened, so Execute must resolve again in its own
            // write transaction.
            using var tr = doc.Database.TransactionManager.StartTransaction();
            // Extrusion creates have their own preflight and skip Resolve. Every other create gets
            // full layer, style and source resolution, whose result is dropped here because only
            // its exceptions matter.
            if (args is CreateArguments create)
            {
                if (ModelExtrusionCreator.Handles(create))
                    ModelExtrusionCreator.Preflight(create, state, tr);
                else
                    Resolve(create, doc.Database, tr, cancel);
            }
            else if (args is ModifyArguments modify)
            {
                // Modify requests go to the first writer whose Handles accepts them, so the order
                // of this chain decides ownership when more than one could match.
                // ModelBodyEraseWriter.Handles also receives state and the transaction, so its
                // choice depends on document objects and not just the request. Writers that need a
                // non-null callback get a no-op when cancel is null. Table-formula requests are
                // expanded and then checked by CadModifier, and anything unmatched falls to
                // CadModifier.Resolve.
                if (ModelBodyEraseWriter.Handles(modify, state, tr))
                    ModelBodyEraseWriter.Preflight(modify, state, tr, cancel);
                else if (CadTextFormat.Handles(modify))
                    CadTextFormat.Preflight(modify, state, tr, cancel);
                else if (CadAssociativeArray.Handles(modify)) CadAssociativeArray.Preflight(
                modify, state, tr, cancel);
                else if (CadDrawOrder.Handles(modify)) CadDrawOrder.Preflight(modify, state, tr, cancel);
                else if (CadSolidImprintEditor.Handles(modify)) CadSolidImprintEditor.Preflight(
                modify, state, tr, cancel);
                else if (CadNativeExplode.Handles(modify)) CadNativeExplode.Preflight(
                modify, state, tr, cancel);
                else if (DrawingProfileWriter.Handles(modify)) DrawingProfileWriter.Preflight(
                modify, state, tr, cancel ?? (() => { }));
                else if (DrawingCircleWriter.Handles(modify)) DrawingCircleWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelPlacementWriter.Handles(modify)) ModelPlacementWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelRevolutionWriter.Handles(modify)) ModelRevolutionWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelFeatureWriter.Handles(modify)) ModelFeatureWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelSketchVisibilityWriter.Handles(modify))
                    ModelSketchVisibilityWriter.Preflight(modify, state, tr, cancel);
                else if (ModelSketchLifecycleWriter.Handles(modify))
                    ModelSketchLifecycleWriter.Preflight(modify, state, tr, cancel);
                else if (ModelProfileLifecycleWriter.Handles(modify))
                    ModelProfileLifecycleWriter.Preflight(modify, state, tr, cancel);
                else if (ModelFeatureReorderWriter.Handles(modify))
                    ModelFeatureReorderWriter.Preflight(modify, state, tr, cancel);
                else if (ModelFeatureDeletionWriter.Handles(modify))
                    ModelFeatureDeletionWriter.Preflight(modify, state, tr, cancel);
                else if (ModelSketchConstraintParameterWriter.Handles(modify))
                    ModelSketchConstraintParameterWriter.Preflight(modify, state, tr, cancel);
                else if (NativeSketchConstraintRemoval.Handles(modify))
                    NativeSketchConstraintRemoval.Preflight(modify, state, tr, cancel);
                else if (ModelExtrusionExtentsWriter.Handles(modify))
                    ModelExtrusionExtentsWriter.Preflight(modify, state, tr, cancel);
                else if (ModelProfileElementsWriter.Handles(modify))
                    ModelProfileElementsWriter.Preflight(modify, state, tr, cancel);
                else if (ModelProfileRegionsWriter.Handles(modify))
                    ModelProfileRegionsWriter.Preflight(modify, state, tr, cancel);
                else if (ModelDatumPlaneRevisionWriter.Handles(modify))
                    ModelDatumPlaneRevisionWriter.Preflight(modify, state, tr, cancel);
                else if (ModelFaceDatumPlaneWriter.Handles(modify))
                    ModelFaceDatumPlaneWriter.Preflight(modify, state, tr, cancel);
                else if (ModelDatumPlaneWriter.Handles(modify))
                    ModelDatumPlaneWriter.Preflight(modify, state, tr, cancel);
                else if (ModelProfileRebindWriter.Handles(modify))
                    ModelProfileRebindWriter.Preflight(modify, state, tr, cancel);
                else if (CadHatchFillWriter.Handles(modify))
                    CadHatchFillWriter.Preflight(modify, state, tr, cancel);
                else if (CadDimensionAssociationWriter.Handles(modify))
                    CadDimensionAssociationWriter.Preflight(modify, state, tr, cancel);
                else if (CadHatchAssociationWriter.Handles(modify))
                    CadHatchAssociationWriter.Preflight(modify, state, tr, cancel);
                else if (CadHatchBoundaryWriter.Handles(modify))
                    CadHatchBoundaryWriter.Preflight(modify, state, tr, cancel);
                else if (ModelFeatureRevolutionWriter.Handles(modify))
                    ModelFeatureRevolutionWriter.Preflight(modify, state, tr, cancel ?? (() => { }));
                else if (ModelSketchSupportWriter.Handles(modify))
                    ModelSketchSupportWriter.Preflight(modify, state, tr, cancel);
                else if (ModelManufacturingWriter.Handles(modify)) ModelManufacturingWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelPatternWriter.Handles(modify)) ModelPatternWriter.Preflight(modify, state, tr, cancel);
                else if (ModelPatternElementWriter.Handles(modify)) ModelPatternElementWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelShellWriter.Handles(modify)) ModelShellWriter.Preflight(modify, state, tr, cancel);
                else if (ModelShellThicknessWriter.Handles(modify)) ModelShellThicknessWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelRebuildWriter.Handles(modify)) ModelRebuildWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelFeatureSuppressionWriter.Handles(modify))
                    ModelFeatureSuppressionWriter.Preflight(modify, state, tr, cancel);
                else if (ModelEdgeFeatureWriter.Handles(modify)) ModelEdgeFeatureWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelSketchWriter.Handles(modify)) ModelSketchWriter.Preflight(modify, state, tr, cancel);
                else if (SketchConstraintWriter.Handles(modify)) SketchConstraintWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelUserVariableWriter.Handles(modify)) ModelUserVariableWriter.Preflight(
                modify, state, tr, cancel);
                else if (ModelParameterNameWriter.Handles(modify)) ModelParameterNameWriter.Preflight(
                modify, state, tr, cancel);
                else if (CadTableFormulaRange.Handles(modify))
                    CadModifier.Resolve(CadTableFormulaRange.Expand(modify, state, tr,
                        cancel ?? (() => { })), doc.Database, tr, cancel ?? (() => { }));
                else CadModifier.Resolve(modify, doc.Database, tr, cancel ?? (() => { }));
            }
            else if (args is StructureWriteArguments structure)
            {
                // Structure requests follow the same first-match rule. The delete_layout branch
                // needs Operations to be a list of exactly one StructureLifecycleEdit with that
                // operation string. A delete_layout mixed with other operations, or two of them,
                // falls through to CadStructureWriter.
                if (CadDrawingGroups.Handles(structure)) CadDrawingGroups.Preflight(
                structure, state, tr, cancel);
                else if (CadBlockFromObjects.Handles(structure)) CadBlockFromObjects.Preflight(
                structure, state, tr, cancel ?? (() => { }));
                else if (CadBlockDefinitionGeometry.Handles(structure))
                    CadBlockDefinitionGeometry.Preflight(structure, state, tr, cancel ?? (() => { }));
                else if (CadBlockDefinitionText.Handles(structure))
                    CadBlockDefinitionText.Preflight(structure, state, tr, cancel ?? (() => { }));
                else if (CadBlockDefinitionMembers.Handles(structure))
                    CadBlockDefinitionMembers.Preflight(structure, state, tr, cancel ?? (() => { }));
                else if (CadNestedAttributeEditor.Handles(structure))
                    CadNestedAttributeEditor.Preflight(structure, state, tr, cancel ?? (() => { }));
                else if (CadBlockDefinitionRename.Handles(structure))
                    CadBlockDefinitionRename.Preflight(structure, state, tr, cancel ?? (() => { }));
                else if (CadSectionCutWriter.Handles(structure)) CadSectionCutWriter.Preflight(
                structure, state, tr, cancel ?? (() => { }));
                else if (SectionViewWriter.Handles(structure)) SectionViewWriter.Preflight(
                structure, state, tr, cancel ?? (() => { }));
                else if (DrawingViewWriter.Handles(structure)) DrawingViewWriter.Preflight(
                structure, state, tr, cancel ?? (() => { }));
                else if (CadDrawingViewEditWriter.Handles(structure))
                    CadDrawingViewEditWriter.Preflight(structure, state, tr, cancel ?? (() => { }));
                else if (DrawingViewLifecycleWriter.Handles(structure))
                    DrawingViewLifecycleWriter.Preflight(structure, state, tr, cancel ?? (() => { }));
                else if (structure.Operations is [StructureLifecycleEdit lifecycle] &&
                        lifecycle.Operation == "delete_layout")
                    CadEmptyLayoutDeletionWriter.Resolve(structure, lifecycle, doc.Database, tr,
                                                         cancel ?? (() => { }));
                else CadStructureWriter.Resolve(structure, doc.Database, tr, cancel ?? (() => { }), null);
            }
            else if (args is ModelParameterArguments parameter)
            {
                // A non-null ScopeHandles takes precedence over UsesExpressionPlan, and the plain
                // writer is used only when neither applies. Execute chooses with the same
                // precedence.
                if (parameter.ScopeHandles is not null)
                    ModelMultiExpressionWriter.Preflight(parameter, state, tr, cancel);
                else if (parameter.UsesExpressionPlan)
                    ModelExpressionWriter.Preflight(parameter, state, tr, cancel);
                else ModelParameterWriter.Preflight(parameter, state, tr, cancel);
            }
            else throw new DomainException("INVALID_ARGUMENT", "Unknown write payload.", false);
            // Reached only when every check passed; the returned object is the registry instance
            // that Execute keeps using as its document state.
            return state;
        }

        /// <summary>
        /// Result of create resolution. Model is the target space's block record id. Every array is
        /// indexed by position in CreateArguments.Entities, and entries that do not apply keep
        /// their defaults: a null ObjectId, an empty source array or a null boundary.
        /// </summary>
        private sealed record Dependencies(ObjectId Model,
            ObjectId[] Layers, ObjectId[] Styles, ObjectId[] AnnotationStyles,
            ObjectId[][] SolidSources,
            CadAssociativeHatch.Boundary?[] HatchBoundaries);

        /// <summary>
        /// Resolves everything a create batch needs before any object is built, reading only. It
        /// first bounds the reply size, then walks the entities once: association groups, solid and
        /// hatch sources, layer, then the style kind the entity type needs. Any failure throws
        /// DomainException, with the entity index in the details where the code supplies it.
        /// </summary>
        private static Dependencies Resolve(CreateArguments args, Database db,
            Transaction tr, Action? cancel = null)
        {
            WriteSpace.Check(args); var entityRefs = new List<EntityRef>();
            // The reply budget is 224L * 1024L = 229,376 bytes. Each counted reference carries a
            // sixteen-hex-digit handle, the widest a 64-bit handle prints, so a batch too large to
            // report is refused before any document lookup.
            var resultBudget = new SerializedCapacity(224L * 1024L, cancel);
            foreach (var _ in args.Entities) { cancel?.Invoke();
                var entityRef = new EntityRef(args.BridgeId, args.DocumentId, "FFFFFFFFFFFFFFFF");
                resultBudget.Add(entityRef); entityRefs.Add(entityRef); }
            // Besides the running per-reference count, the whole CreatedEntities envelope is
            // measured against the same 229,376-byte limit, so fixed fields such as the operation
            // id are counted too.
            SerializedCapacity.Check(new CreatedEntities(args.OperationId, "committed", false,
                entityRefs.ToArray(), "not_guaranteed"), 224L * 1024L, cancel);
            // Resolved before the loop because source resolvers below take it. It also becomes
            // Dependencies.Model, the record Execute opens for write to append entities.
            var model = CadWriteSpace.Resolve(db, tr, args.TargetSpace);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            var layers = new ObjectId[args.Entities.Length];
            var styles = new ObjectId[args.Entities.Length];
            var annotationStyles = new ObjectId[args.Entities.Length];
            // Filled with empty arrays rather than left null, so entity kinds without solid
            // sources still hold a valid, empty array.
            var solidSources = Enumerable.Range(0, args.Entities.Length)
                .Select(_ => Array.Empty<ObjectId>()).ToArray();
            var hatchBoundaries = new CadAssociativeHatch.Boundary?[args.Entities.Length];
            // Ordinal set shared by the whole batch, so every boundary source handle of every
            // associative hatch must be unique across the batch. Example: hatch 0 uses A and B,
            // and hatch 1 uses B and C. Adding B the second time returns false, and the batch
            // fails with INVALID_OPERATION_ORDER. A single hatch that lists one handle twice fails
            // the same way.
            var groupingSources = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < args.Entities.Length; i++)
            { var e = args.Entities[i];
                if (e is AssociativeHatchSpec associativeHatch)
                {
                    foreach (var sourceHandle in associativeHatch.SourceHandles()) {
                        cancel?.Invoke();
                        if (!groupingSources.Add(sourceHandle))
                            throw new DomainException("INVALID_OPERATION_ORDER",
                                "Associative Hatch creations in one batch require disjoint complete boundary source groups; create shared-source Hatches in successive batches with refreshed document context.", false);
                    }
                    // The boundary is resolved only after its handles passed the disjointness
                    // test, and it is kept for CadAssociativeHatch.Complete, which runs after the
                    // hatch is appended.
                    hatchBoundaries[i] = CadAssociativeHatch.Resolve(
                        associativeHatch, db, tr, model, cancel);
                }
                // Source ids for solid-like creations. The CurveSplineSpec and ProfileSolidSpec
                // results are wrapped in one-element arrays. Execute reads element 0 for these
                // kinds and for the transform, drill and finishing copies.
                if (e is RegionSpec region) solidSources[i] = RegionCreator.Resolve(region, db, tr, model);
                else if (e is CurveSplineSpec curveSpline)
                    solidSources[i] = new[] { CadCurveSplineCreator.Resolve(curveSpline, db, tr, model, cancel) };
                else if (e is ProfileSolidSpec profile)
                    solidSources[i] = new[] { ProfileSolidCreator.Resolve(profile, db, tr, model) };
                else if (e is FaceProfileSolidSpec faceProfile) solidSources[i] =
                    CadSolidFaceProfileCreator.Resolve(faceProfile, db, tr, model,
                        new EntityRef(args.BridgeId, args.DocumentId, faceProfile.ProfileFace.Handle),
                        cancel ?? (() => { }));
                else if (e is CurveSolidSpec curveSolid) solidSources[i] =
                    CurveSolidCreator.Resolve(curveSolid, db, tr, model, cancel);
                else if (e is SolidBooleanSpec boolean) solidSources[i] = SolidCreator.Resolve(boolean, db, tr, model);
                else if (e is SolidTransformCopySpec transform) solidSources[i] = SolidCreator.Resolve(transform, db, tr, model);
                else if (e is DrilledSolidCopySpec drilling) solidSources[i] = SolidCreator.Resolve(drilling, db, tr, model);
                else if (e is SolidFinishingCopySpec finish) solidSources[i] = SolidCreator.Resolve(
                        finish, db, tr, model, new EntityRef(args.BridgeId, args.DocumentId, finish.SourceHandle), cancel);
                // Layer rules apply to every entity kind. The error details carry the entity index
                // and layer name, for example index 2 for the third entity.
                if (!lt.Has(e.Layer))
                    throw new DomainException("LAYER_UNAVAILABLE", "Layer does not exist.", false, new { index = i, layer = e.Layer });
                var rec = (LayerTableRecord)tr.GetObject(lt[e.Layer], OpenMode.ForRead);
                // Off layers are refused along with locked and frozen ones, so no created object
                // lands on a hidden or uneditable layer; dependent layers are refused too.
                if (rec.IsLocked || rec.IsFrozen || rec.IsOff || rec.IsDependent)
                    throw new DomainException("LAYER_UNAVAILABLE", "Layer is locked, frozen, off or dependent.", false, new { index = i, layer = e.Layer });
                layers[i] = rec.ObjectId;
                // TextSpec and MTextSpec share one check, and the style name and height are taken
                // from whichever type the spec is.
                if (e is TextSpec or MTextSpec)
                {
                    string textStyle = e is TextSpec t0 ? t0.TextStyle : ((MTextSpec)e).TextStyle;
                    double height = e is TextSpec t1 ? t1.Height : ((MTextSpec)e).Height;
                    if (!st.Has(textStyle)) throw new DomainException("TEXT_STYLE_UNAVAILABLE", "Text style does not exist.", false, new { index = i, text_style = textStyle });
                    var s = (TextStyleTableRecord)tr.GetObject(st[textStyle], OpenMode.ForRead);
                    // A TextSize above zero marks a fixed-height style, which must match the
                    // requested height within 1e-9. Example: a style fixed at 2.5 refuses a
                    // requested height of 3.5, while a style with TextSize 0 accepts any height.
                    if (s.IsDependent || s.IsVertical || s.IsShapeFile || (s.TextSize > 0 && Math.Abs(s.TextSize - height) > 1e-9))
                        throw new DomainException("TEXT_STYLE_UNAVAILABLE", "Style is dependent, vertical, a shape style or has a different fixed height.", false, new { index = i, text_style = textStyle });
                    // For MText the paragraphs are joined with no separator, so coverage is
                    // checked over every character of every paragraph.
                    FontCoverage.Require(tr, s.ObjectId,
                        e is TextSpec textSpec ? textSpec.Text : string.Join("", ((MTextSpec)e).Paragraphs));
                    styles[i] = s.ObjectId;
                }
                else if (e is IDimensionCreation dimension)
                {
                    // Dimension styles must exist and be local. Font coverage is checked against
                    // the style's dimension text style (Dimtxsty) using only TextOverride. Only
                    // DimensionSpec gets association preflight; other IDimensionCreation kinds
                    // skip it.
                    var dimensionStyles = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    if (!dimensionStyles.Has(dimension.DimensionStyle))
                        throw new DomainException("DIMENSION_STYLE_UNAVAILABLE", "Explicit dimension style does not exist.", false);
                    var style = (DimStyleTableRecord)tr.GetObject(
                        dimensionStyles[dimension.DimensionStyle], OpenMode.ForRead);
                    if (style.IsDependent) throw new DomainException("DIMENSION_STYLE_UNAVAILABLE",
                        "Dependent dimension styles cannot be used for creation.", false);
                    FontCoverage.Require(tr, style.Dimtxsty, dimension.TextOverride);
                    styles[i] = style.ObjectId;
                    if (e is DimensionSpec linearDimension)
                        CadDimensionAssociationWriter.PreflightCreation(linearDimension, db, tr, model,
                            cancel ?? (() => { }));
                }
                else if (e is ToleranceSpec tolerance)
                {
                    var dimensionStyles = (DimStyleTable)tr.GetObject(
                        db.DimStyleTableId, OpenMode.ForRead);
                    if (!dimensionStyles.Has(tolerance.DimensionStyle)) throw new DomainException(
                        "DIMENSION_STYLE_UNAVAILABLE",
                        "Explicit tolerance dimension style does not exist.", false);
                    var style = (DimStyleTableRecord)tr.GetObject(
                        dimensionStyles[tolerance.DimensionStyle], OpenMode.ForRead);
                    // GetType is compared exactly, so a record whose runtime type is a subclass of
                    // DimStyleTableRecord is refused even though the cast above succeeded.
                    if (style.GetType() != typeof(DimStyleTableRecord) ||
                        style.IsDependent) throw new DomainException(
                        "DIMENSION_STYLE_UNAVAILABLE",
                        "Use a native local tolerance dimension style.", false);
                    styles[i] = style.ObjectId;
                }
                else if (e is MLeaderBlockSpec blockLeader)
                    annotationStyles[i] = CadMLeaderInstance.ResolveCreation(
                        blockLeader, db, tr, cancel ?? (() => { }));
                else if (e is MLeaderSpec leader) { if (!st.Has(leader.TextStyle))
                        throw new DomainException("TEXT_STYLE_UNAVAILABLE", "Explicit leader text style does not exist.", false);
                    // A leader text style follows the same dependent, vertical and shape-file
                    // rules as plain text, but has no fixed-height test. A spec matched by the
                    // MLeaderBlockSpec branch above never reaches this one. The text style id
                    // goes to Styles and the MLeader style to AnnotationStyles.
                    var textStyle = (TextStyleTableRecord)tr.GetObject(st[leader.TextStyle], OpenMode.ForRead);
                    if (textStyle.IsDependent || textStyle.IsVertical || textStyle.IsShapeFile)
                        throw new DomainException("TEXT_STYLE_UNAVAILABLE", "Unsupported leader text style.", false);
                    FontCoverage.Require(tr, textStyle.ObjectId, leader.Text);
                    styles[i] = textStyle.ObjectId;
                    annotationStyles[i] = NamedStyle(db.MLeaderStyleDictionaryId, leader.MLeaderStyle,
                        typeof(MLeaderStyle), tr);
                }
                else if (e is TableSpec tableSpec) annotationStyles[i] = NamedStyle(
                        db.TableStyleDictionaryId, tableSpec.TableStyle, typeof(TableStyle), tr);
            }
            // Reached only after every entity passed, so a partial set of dependencies is never
            // returned.
            return new Dependencies(model, layers, styles, annotationStyles, solidSources,
                                    hatchBoundaries);
        }

        /// <summary>
        /// Returns a style's id only if it is found under name in the given dictionary, has exactly
        /// the runtime type kind, and is owned by that dictionary. A name containing '|' is refused
        /// without a lookup. A found object of a derived type, or one owned elsewhere, is refused
        /// with a separate message; both failures use ANNOTATION_STYLE_UNAVAILABLE.
        /// </summary>
        private static ObjectId NamedStyle(ObjectId dictionaryId, string name, Type kind, Transaction tr)
        {
            var dictionary = (DBDictionary)tr.GetObject(dictionaryId, OpenMode.ForRead);
            if (name.Contains('|') || !dictionary.Contains(name))
                throw new DomainException("ANNOTATION_STYLE_UNAVAILABLE", "Explicit local annotation style does not exist.", false);
            ObjectId id = dictionary.GetAt(name);
            DBObject style = tr.GetObject(id, OpenMode.ForRead);
            if (style.GetType() != kind || style.OwnerId != dictionaryId)
                throw new DomainException("ANNOTATION_STYLE_UNAVAILABLE", "Unexpected annotation style ownership or native type.", false);
            return id;
        }

        /// <summary>
        /// Lifts a 2D contract point onto the XY plane at z = 0; any workplane placement is applied
        /// afterwards by Create.
        /// </summary>
        private static Point3d Point(Point2 p) => new(p.X, p.Y, 0);
        /// <summary>
        /// Builds one unattached entity in local XY coordinates, then moves it onto the spec's
        /// workplane, if one is given, with the matrix from DrawingWorkplaneNative. The entity is
        /// not yet in the database, so on any failure it is disposed here and the exception
        /// rethrown; on success the caller owns it. Native points are verified here with a no-op
        /// cancel and again after append in Execute.
        /// </summary>
        internal static Entity Create(EntitySpec spec, ObjectId style,
                                      ObjectId annotationStyle = default,
                                      Action? cancel = null)
        {
            Entity created = CreateLocal(spec, style, annotationStyle, cancel);
            try {
                if (spec.Workplane is not null)
                    created.TransformBy(DrawingWorkplaneNative.Matrix(spec.Workplane));
                if (spec is PointSpec nativePoint)
                    CadPointEditor.VerifyCreated((DBPoint)created, nativePoint, () => { });
                return created; } catch { created.Dispose(); throw; } }
        /// <summary>
        /// Maps a spec to a new entity by testing types in order. The arc-length, jogged,
        /// tolerance, angular and ordinate kinds are tested before DimensionSpec, so a spec
        /// matching both reaches its own creator. style is the text or dimension style from Resolve
        /// and annotationStyle the MLeader or table style; unsupported kinds throw
        /// INVALID_ARGUMENT.
        /// </summary>
        private static Entity CreateLocal(EntitySpec spec, ObjectId style,
                                      ObjectId annotationStyle, Action? cancel = null)
        {
            if (spec is WipeoutSpec wipeoutSpec)
                return CadWipeout.CreateLocal(wipeoutSpec, cancel);
            if (spec is PointSpec nativePoint)
                return CadPointEditor.Create(nativePoint);
            if (spec is ConstructionCurve constructionCurve)
                return CadConstructionCurve.Create(constructionCurve);
            if (spec is SmoothPolylineSpec smoothPolyline)
                return CadSmoothPolylineCreator.CreateLocal(smoothPolyline, cancel);
            if (spec is FitSplineSpec fitSpline)
                return CadFitSplineCreator.CreateLocal(fitSpline, null);
            if (spec is SpatialFitSplineSpec spatialFitSpline)
                return CadSpatialCurveCreator.Create(spatialFitSpline, cancel);
            if (spec is Polyline3dSpec polyline3d)
                return CadSpatialCurveCreator.Create(polyline3d, cancel);
            if (spec is PeriodicFitSplineSpec periodicFitSpline)
                return CadPeriodicFitSplineCreator.CreateLocal(periodicFitSpline, cancel);
            if (spec is MTextSpec nativeMText)
                return CadMTextCreator.Create(nativeMText, style);
            if (spec is SolidSpec box)
                return SolidCreator.Create(box);
            if (spec is ExtrudedSolidSpec extruded)
                return SolidCreator.Create(extruded);
            if (spec is RevolvedSolidSpec revolved)
                return SolidCreator.Create(revolved);
            if (spec is LoftedSolidSpec lofted)
                return SolidCreator.Create(lofted);
            if (spec is HelixSpec helix)
                return CurveSolidCreator.Create(helix);
            if (spec is SweptSolidSpec swept)
                return SolidCreator.Create(swept);
            if (spec is MLeaderSpec or TableSpec or HatchSpec or AssociativeHatchSpec)
                return AnnotationCreator.Create(spec, style, annotationStyle);
            if (spec is ArcLengthDimensionSpec or JoggedRadiusDimensionSpec)
                return CadExtendedDimensions.Create(
                    spec, style);
            if (spec is ToleranceSpec tolerance)
                return CadToleranceFrame.Create(tolerance, style);
            if (spec is AngularDimensionSpec or OrdinateDimensionSpec)
                return CadAngularOrdinateCreator.Create(spec, style);
            if (spec is DimensionSpec d)
            {
                // Kind picks the native dimension class. Aligned and rotated take two measured
                // points and a dimension-line point, with rotated also taking Rotation; radial and
                // diametric take two points and LeaderLength. The string match is case-sensitive,
                // so "Aligned" throws like any unknown kind.
                Entity dimension = d.Kind switch {
                    "aligned" => new AlignedDimension(Point(d.First), Point(d.Second),
                        Point(d.DimLinePoint), d.TextOverride, style),
                    "rotated" => new RotatedDimension(d.Rotation, Point(d.First), Point(d.Second),
                        Point(d.DimLinePoint), d.TextOverride, style),
                    "radial" => new RadialDimension(Point(d.First), Point(d.Second),
                        d.LeaderLength, d.TextOverride, style),
                    "diametric" => new DiametricDimension(Point(d.First), Point(d.Second),
                        d.LeaderLength, d.TextOverride, style),
                    _ => throw new DomainException("INVALID_ARGUMENT", "Unknown dimension kind.", false),
                };
                return dimension;
            }
            if (spec is LineSpec line) return new Line(Point(line.Start), Point(line.End));
            // Circles and lines are built in the XY plane with a +Z normal; any other plane comes
            // only from the workplane transform in Create.
            if (spec is CircleSpec circle) return new Circle(Point(circle.Center), Vector3d.ZAxis, circle.Radius);
            if (spec is EllipseSpec ellipse) return CadEllipseCreator.Create(ellipse);
            if (spec is SplineSpec spline) return CadSplineCreator.Create(spline);
            // Angles are radians, and the end angle is start plus sweep. Example: start π/2 with
            // sweep π gives end 3π/2, a half circle running counterclockwise through π.
            if (spec is ArcSpec arc) return new Arc(Point(arc.Center), Vector3d.ZAxis, arc.Radius,
                arc.StartAngle, arc.StartAngle + arc.SweepAngle);
            if (spec is PolylineSpec p)
            {
                // The vertex count presizes the polyline. Each vertex keeps its bulge (tangent of
                // a quarter of the segment's included angle, 0 for straight) with zero start and
                // end widths. On failure the unattached polyline is disposed before rethrowing.
                var pl = new Polyline(p.Vertices.Length);
                try {
                    for (int i = 0; i < p.Vertices.Length; i++) { var v = p.Vertices[i];
                        pl.AddVertexAt(i, new Point2d(v.Point.X, v.Point.Y), v.Bulge, 0, 0); }
                    pl.Closed = p.Closed;
                    return pl; } catch { pl.Dispose(); throw; }
            }
            if (spec is TextSpec t)
            {
                // Normal, width factor and rotation are forced to +Z, 1.0 and 0 before
                // CadTextFormat.Create applies the spec's formatting; that call receives the
                // database that owns the resolved style.
                var text = new DBText();
                try {
                    text.TextString = t.Text; text.Position = Point(t.Position);
                    text.Height = t.Height; text.TextStyleId = style;
                    text.Normal = Vector3d.ZAxis; text.WidthFactor = 1.0; text.Rotation = 0;
                    CadTextFormat.Create(text, t, style.Database);
                    return text; } catch { text.Dispose(); throw; }
            }
            throw new DomainException("INVALID_ARGUMENT", "Unsupported creation type.", false);
        }

        /// <summary>
        /// Stamps a result with the bridge id, document id, revision and the current UTC time in
        /// the round-trip "O" (ISO 8601) format.
        /// </summary>
        public ReadContext Context(DocumentState state) => new(
            _instance, state.Id, state.Revision, DateTime.UtcNow.ToString("O"));

        /// <summary>
        /// Performs one queued write. It runs Preflight again under the bound state, then either
        /// delegates to a specialised writer or creates, modifies or restructures in one
        /// transaction it commits itself. The finally block always disposes the transaction,
        /// entities built here and preview objects, logging checkpoints. A recorded commit is
        /// returned with its warnings after post-commit checks; anything else becomes a job error
        /// whose status is not_started, rolled_back or unknown.
        /// </summary>
        public Result Execute(WriteJob job, DocumentState bound)
        {
            // Entities built during this call; the finally block disposes every one, whether or
            // not it was appended.
            var created = new List<Entity>();
            // Objects produced during structure preview, disposed in the finally block.
            var additions = new List<DBObject>();
            Transaction? tr = null; DomainError? domain = null; Exception? cleanupFailure = null;
            // writeStarted turns true just before the first database change, and commitAttempted
            // just before Commit. Together with a cleanup failure and recoveryNotGuaranteed, they
            // decide whether a failure is reported as unknown.
            bool writeStarted = false, commitAttempted = false;
            // Starts from WriteRecovery's view of the request. Later steps only ever set it to
            // true, and nothing resets it to false.
            bool recoveryNotGuaranteed = WriteRecovery.NotGuaranteed(job.Arguments);
            var documentation = new List<string>();
            // Checks that need the transaction gone, composed with += or by wrapping the prior
            // delegate. They run after the finally block, and only when a commit was recorded and
            // cleanup succeeded.
            Action? postCommitVerification = null;
            // Set right after Preflight, so later errors carry the document context; it stays null
            // if Preflight itself throws.
            ReadContext? structureReferenceContext = null;
            bool referenceDiagnostics = false;
            try {
                job.CheckCancellation();
                var args = (IWriteArguments)job.Arguments;
                // Any external-reference edit turns on extra write_checkpoint entries around
                // preflight, structure resolution and disposal of raster and block objects.
                referenceDiagnostics = args is StructureWriteArguments reference &&
                    reference.Operations.Any(value => value is ExternalReferenceEdit);
                if (referenceDiagnostics) LogPhase("reference_context_preflight_before");
                // insideCommand true skips the busy-command test. bound makes the write fail
                // unless the registry still holds the same state object the job was bound to.
                // Preflight's own transaction is discarded before it returns.
                var state = Preflight(args, true, bound, job.CheckCancellation);
                structureReferenceContext = Context(state);
                if (referenceDiagnostics) LogPhase("reference_context_preflight_returned");
                // Table-formula requests are expanded in a separate read transaction, which is
                // closed before anything else opens. The expanded request replaces args, so every
                // later test sees the expanded form.
                if (args is ModifyArguments tableFormula &&
                    CadTableFormulaRange.Handles(tableFormula)) {
                    using var tableRead = state.Document.Database.TransactionManager.StartTransaction();
                    args = CadTableFormulaRange.Expand(
                        tableFormula, state, tableRead, job.CheckCancellation);
                }
                // From here each matched writer returns its own Result and runs its own
                // transaction and commit. tr stays null and created and additions stay empty, so
                // the finally block only logs; the post-commit section after it is not reached by
                // these returns.
                if (args is CreateArguments extrusionCreate &&
                    ModelExtrusionCreator.Handles(extrusionCreate))
                    return ModelExtrusionCreator.Execute(
                        extrusionCreate, state, job, structureReferenceContext, _log);
                // Body-erase detection reads document objects, so it needs a transaction; this one
                // is closed before ModelBodyEraseWriter.Execute runs.
                if (args is ModifyArguments bodyErase)
                {
                    bool isBodyErase;
                    using (var eraseRead = state.Document.Database.TransactionManager.StartTransaction())
                        isBodyErase = ModelBodyEraseWriter.Handles(bodyErase, state, eraseRead);
                    if (isBodyErase) return ModelBodyEraseWriter.Execute(
                        bodyErase, state, job, structureReferenceContext, _log);
                }
                if (args is ModifyArguments drawOrder && CadDrawOrder.Handles(drawOrder))
                    return CadDrawOrder.Execute(
                        drawOrder, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments solidImprint &&
                    CadSolidImprintEditor.Handles(solidImprint))
                    return CadSolidImprintEditor.Execute(
                        solidImprint, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments explodable && CadNativeExplode.Handles(explodable))
                    return CadNativeExplode.Execute(
                        explodable, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments plannedModify &&
                    ModelPlacementWriter.Handles(plannedModify))
                    return ModelPlacementWriter.Execute(
                        plannedModify, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments plannedRevolve &&
                    ModelRevolutionWriter.Handles(plannedRevolve))
                    return ModelRevolutionWriter.Execute(
                        plannedRevolve, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments featureModify && ModelFeatureWriter.Handles(featureModify))
                    return ModelFeatureWriter.Execute(
                        featureModify, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments sketchVisibility &&
                    ModelSketchVisibilityWriter.Handles(sketchVisibility))
                    return ModelSketchVisibilityWriter.Execute(
                        sketchVisibility, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments sketchLifecycle &&
                    ModelSketchLifecycleWriter.Handles(sketchLifecycle))
                    return ModelSketchLifecycleWriter.Execute(
                        sketchLifecycle, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments profileLifecycle &&
                    ModelProfileLifecycleWriter.Handles(profileLifecycle))
                    return ModelProfileLifecycleWriter.Execute(
                        profileLifecycle, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments reorder &&
                    ModelFeatureReorderWriter.Handles(reorder))
                    return ModelFeatureReorderWriter.Execute(
                        reorder, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments deletion &&
                    ModelFeatureDeletionWriter.Handles(deletion))
                    return ModelFeatureDeletionWriter.Execute(
                        deletion, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments constraintParameter &&
                    ModelSketchConstraintParameterWriter.Handles(constraintParameter))
                    return ModelSketchConstraintParameterWriter.Execute(
                        constraintParameter, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments nativeConstraintRemoval &&
                    NativeSketchConstraintRemoval.Handles(nativeConstraintRemoval))
                    return NativeSketchConstraintRemoval.Execute(
                        nativeConstraintRemoval, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments extrusionExtents &&
                    ModelExtrusionExtentsWriter.Handles(extrusionExtents))
                    return ModelExtrusionExtentsWriter.Execute(
                        extrusionExtents, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments profileElements &&
                    ModelProfileElementsWriter.Handles(profileElements))
                    return ModelProfileElementsWriter.Execute(
                        profileElements, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments profileRegions &&
                    ModelProfileRegionsWriter.Handles(profileRegions))
                    return ModelProfileRegionsWriter.Execute(
                        profileRegions, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments datumRevision &&
                    ModelDatumPlaneRevisionWriter.Handles(datumRevision))
                    return ModelDatumPlaneRevisionWriter.Execute(
                        datumRevision, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments faceDatumRevision &&
                    ModelFaceDatumPlaneWriter.Handles(faceDatumRevision))
                    return ModelFaceDatumPlaneWriter.Execute(
                        faceDatumRevision, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments datumRetention &&
                    ModelDatumPlaneWriter.Handles(datumRetention))
                    return ModelDatumPlaneWriter.Execute(
                        datumRetention, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments profileRebinding &&
                    ModelProfileRebindWriter.Handles(profileRebinding))
                    return ModelProfileRebindWriter.Execute(
                        profileRebinding, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments hatchRegeneration &&
                    CadHatchFillWriter.Handles(hatchRegeneration))
                    return CadHatchFillWriter.Execute(
                        hatchRegeneration, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments dimensionAssociation &&
                    CadDimensionAssociationWriter.Handles(dimensionAssociation))
                    return CadDimensionAssociationWriter.Execute(
                        dimensionAssociation, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments hatchAssociation &&
                    CadHatchAssociationWriter.Handles(hatchAssociation))
                    return CadHatchAssociationWriter.Execute(
                        hatchAssociation, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments hatchBoundary &&
                    CadHatchBoundaryWriter.Handles(hatchBoundary))
                    return CadHatchBoundaryWriter.Execute(
                        hatchBoundary, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments plannedFeatureRevolve &&
                    ModelFeatureRevolutionWriter.Handles(plannedFeatureRevolve))
                    return ModelFeatureRevolutionWriter.Execute(
                        plannedFeatureRevolve, state, job,
                        structureReferenceContext, _log);
                if (args is ModifyArguments sketchSupport &&
                    ModelSketchSupportWriter.Handles(sketchSupport))
                    return ModelSketchSupportWriter.Execute(
                        sketchSupport, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments manufacturing &&
                    ModelManufacturingWriter.Handles(manufacturing))
                    return ModelManufacturingWriter.Execute(
                        manufacturing, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments pattern &&
                    ModelPatternWriter.Handles(pattern))
                    return ModelPatternWriter.Execute(
                        pattern, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments patternElement &&
                    ModelPatternElementWriter.Handles(patternElement))
                    return ModelPatternElementWriter.Execute(
                        patternElement, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments shell &&
                    ModelShellWriter.Handles(shell))
                    return ModelShellWriter.Execute(
                        shell, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments shellThickness &&
                    ModelShellThicknessWriter.Handles(shellThickness))
                    return ModelShellThicknessWriter.Execute(
                        shellThickness, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments rebuild &&
                    ModelRebuildWriter.Handles(rebuild))
                    return ModelRebuildWriter.Execute(
                        rebuild, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments suppression &&
                    ModelFeatureSuppressionWriter.Handles(suppression))
                    return ModelFeatureSuppressionWriter.Execute(
                        suppression, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments edgeFeature &&
                    ModelEdgeFeatureWriter.Handles(edgeFeature))
                    return ModelEdgeFeatureWriter.Execute(
                        edgeFeature, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments sketchModify &&
                    ModelSketchWriter.Handles(sketchModify))
                    return ModelSketchWriter.Execute(
                        sketchModify, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments constraintModify &&
                    SketchConstraintWriter.Handles(constraintModify))
                    return SketchConstraintWriter.Execute(
                        constraintModify, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments targetedCircle &&
                    DrawingCircleWriter.Handles(targetedCircle))
                    return DrawingCircleWriter.Execute(
                        targetedCircle, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments profileGeometry &&
                    DrawingProfileWriter.Handles(profileGeometry))
                    return DrawingProfileWriter.Execute(
                        profileGeometry, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments plannedParameter &&
                    ModelUserVariableWriter.Handles(plannedParameter))
                    return ModelUserVariableWriter.Execute(
                        plannedParameter, state, job, structureReferenceContext, _log);
                if (args is ModifyArguments parameterName &&
                    ModelParameterNameWriter.Handles(parameterName))
                    return ModelParameterNameWriter.Execute(
                        parameterName, state, job, structureReferenceContext, _log);
                // Uses the same three-way precedence as Preflight: ScopeHandles first, then
                // UsesExpressionPlan, then the plain parameter writer.
                if (args is ModelParameterArguments modelParameter)
                    return modelParameter.ScopeHandles is not null
                        ? ModelMultiExpressionWriter.Execute(
                            modelParameter, state, job, structureReferenceContext, _log)
                    : modelParameter.UsesExpressionPlan
                        ? ModelExpressionWriter.Execute(modelParameter, state, job, structureReferenceContext, _log)
                        : ModelParameterWriter.Execute(modelParameter, state, job, structureReferenceContext, _log);
                // CadTextFormat.Execute takes no log argument, unlike the writers around it.
                if (args is ModifyArguments textFormat && CadTextFormat.Handles(textFormat))
                    return CadTextFormat.Execute(
                        textFormat, state, job, structureReferenceContext);
                if (args is ModifyArguments associative && CadAssociativeArray.Handles(associative))
                    return CadAssociativeArray.Execute(
                        associative, state, job, structureReferenceContext, _log);
                // Structure writers follow the modify writers. A ModifyArguments or
                // ModelParameterArguments request never reaches these tests because the type
                // patterns exclude it.
                if (args is StructureWriteArguments groups && CadDrawingGroups.Handles(groups))
                    return CadDrawingGroups.Execute(
                        groups, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments blockFromObjects &&
                    CadBlockFromObjects.Handles(blockFromObjects))
                    return CadBlockFromObjects.Execute(
                        blockFromObjects, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments blockAppearance &&
                    CadBlockDefinitionGeometry.Handles(blockAppearance))
                    return CadBlockDefinitionGeometry.Execute(
                        blockAppearance, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments blockText &&
                    CadBlockDefinitionText.Handles(blockText))
                    return CadBlockDefinitionText.Execute(
                        blockText, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments blockMembership &&
                    CadBlockDefinitionMembers.Handles(blockMembership))
                    return CadBlockDefinitionMembers.Execute(
                        blockMembership, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments nestedAttribute &&
                    CadNestedAttributeEditor.Handles(nestedAttribute))
                    return CadNestedAttributeEditor.Execute(
                        nestedAttribute, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments blockDefinition &&
                    CadBlockDefinitionRename.Handles(blockDefinition))
                    return CadBlockDefinitionRename.Execute(
                        blockDefinition, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments cutWriting &&
                    CadSectionCutWriter.Handles(cutWriting))
                    return CadSectionCutWriter.Execute(
                        cutWriting, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments sectioning &&
                    SectionViewWriter.Handles(sectioning))
                    return SectionViewWriter.Execute(
                        sectioning, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments projection &&
                    DrawingViewWriter.Handles(projection))
                    return DrawingViewWriter.Execute(
                        projection, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments viewEdit &&
                    CadDrawingViewEditWriter.Handles(viewEdit))
                    return CadDrawingViewEditWriter.Execute(
                        viewEdit, state, job, structureReferenceContext, _log);
                if (args is StructureWriteArguments viewLifecycle &&
                    DrawingViewLifecycleWriter.Handles(viewLifecycle))
                    return DrawingViewLifecycleWriter.Execute(
                        viewLifecycle, state, job, structureReferenceContext, _log);
                // Layout deletion is resolved in a separate transaction, then applied by
                // CadEmptyLayoutDeletionWriter. The callback it receives checks cancellation,
                // begins the job's commit and sets both flags, so a failure after that point is
                // judged with writeStarted and commitAttempted true. The result always reports
                // undo as not_guaranteed and carries the rollback warning.
                if (args is StructureWriteArguments { Operations: [StructureLifecycleEdit lifecycle] } &&
                    lifecycle.Operation == "delete_layout")
                {
                    CadEmptyLayoutDeletionWriter.Resolved resolvedDeletion;
                    using (var resolveTransaction = state.Document.Database
                               .TransactionManager.StartTransaction())
                        resolvedDeletion = CadEmptyLayoutDeletionWriter.Resolve(
                            (StructureWriteArguments)args, lifecycle,
                            state.Document.Database, resolveTransaction, job.CheckCancellation);
                    var deleted = CadEmptyLayoutDeletionWriter.Apply(
                        0, (StructureWriteArguments)args, resolvedDeletion,
                        state.Document.Database, job, () => {
                            job.CheckCancellation(); job.BeginCommit();
                            writeStarted = true; commitAttempted = true; });
                    var deletedResult = Result.Ok(job.OriginalRequestId, new ModifiedStructure(
                        args.OperationId, "committed", false, [deleted], "not_guaranteed"),
                        Context(state), new[] {
                            "ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id." });
                    // The commit is recorded on the job before the result returns; this path
                    // returns inside the try and never reaches the post-commit section.
                    job.RecordCommit(deletedResult);
                    return deletedResult;
                }
                // The single write transaction for the create, modify and structure paths. It is
                // held in tr so the finally block disposes it, which discards the work unless
                // Commit ran first.
                tr = state.Document.Database.TransactionManager.StartTransaction();

                object payload;
                if (args is CreateArguments c)
                {
                    // Resolution is repeated inside the write transaction because the ids and
                    // objects Preflight resolved belonged to a transaction that was discarded.
                    var dep = Resolve(c, state.Document.Database, tr, job.CheckCancellation);
                    var smoothPolylineFits = new List<SmoothPolylineFit>();
                    // Entities are created in request order. Kinds whose creators need source
                    // objects or the transaction are built inline from dep.SolidSources[i], and
                    // every other kind goes through Create with the resolved styles. If a creator
                    // throws, the entities already built stay in created for the finally block.
                    for (int i = 0; i < c.Entities.Length; ++i) {
                        job.CheckCancellation();
                        Entity e = c.Entities[i] is CurveSplineSpec curveSpline
                            ? CadCurveSplineCreator.Create(
                                curveSpline, dep.SolidSources[i][0], state.Document.Database,
                                tr, dep.Model, job.CheckCancellation, documentation)
                            : c.Entities[i] is RegionSpec region
                                ? RegionCreator.Create(region, dep.SolidSources[i], tr)
                                : c.Entities[i] is ProfileSolidSpec profile
                                    ? ProfileSolidCreator.Create(
                                        profile, dep.SolidSources[i][0], tr)
                                    : c.Entities[i] is FaceProfileSolidSpec
                                            faceProfile
                                        ? CadSolidFaceProfileCreator.Create(
                                            faceProfile, dep.SolidSources[i], tr,
                                            new(c.BridgeId, c.DocumentId,
                                                faceProfile.ProfileFace.Handle),
                                            job.CheckCancellation, documentation)
                                        : c.Entities[i] is CurveSolidSpec curveSolid
                                            ? CurveSolidCreator.Create(
                                                curveSolid, dep.SolidSources[i],
                                                tr, job.CheckCancellation, documentation)
                                    : c.Entities[i] is SolidBooleanSpec booleanSolid
                                        ? SolidCreator.Boolean(
                                            booleanSolid, dep.SolidSources[i], tr, (s, elapsed) =>
                                            _log.Write(job.Operation, job.OriginalRequestId,
                                                "solid_boolean_checkpoint",
                                                elapsed, s, job.OperationId))
                                        : c.Entities[i] is SolidTransformCopySpec solidTransform
                                            ? SolidCreator.TransformCopy(
                                                solidTransform,
                                                dep.SolidSources[i][0], tr)
                                            : c.Entities[i] is DrilledSolidCopySpec drilledSolid
                                                ? SolidCreator.DrillCopy(
                                                    drilledSolid,
                                                    dep.SolidSources[i][0], tr)
                                                : c.Entities[i] is SolidFinishingCopySpec
                                                        finishedSolid
                                                    ? SolidFinisher.Create(finishedSolid,
                                                        (Solid3d)tr.GetObject(dep.SolidSources[i][0],
                                                        OpenMode.ForRead),
                                                        new(c.BridgeId, c.DocumentId,
                                                        finishedSolid.SourceHandle),
                                                        job.CheckCancellation)
                                                    : c.Entities[i] is MLeaderBlockSpec blockLeader
                                                        ? CadMLeaderInstance.Create(
                                                            blockLeader, dep.AnnotationStyles[i],
                                                            state.Document.Database, tr,
                                                            job.CheckCancellation)
                                                        : Create(c.Entities[i], dep.Styles[i],
                                                                 dep.AnnotationStyles[i],
                                                                 job.CheckCancellation);
                        // Added to created first, so the finally block disposes it even if
                        // assigning the layer or later steps throw.
                        created.Add(e); e.LayerId = dep.Layers[i];
                        // Smooth-polyline fit reports are taken now, before append, and are
                        // replaced by fresh reports with the same entity_index after append.
                        if (c.Entities[i] is SmoothPolylineSpec smoothPolyline)
                            smoothPolylineFits.Add(CadSmoothPolylineCreator.VerifyCreated(
                                (Polyline)e, smoothPolyline, i, job.CheckCancellation));
                    }
                    // Fit reports enlarge the reply, so the 229,376-byte check from Resolve is
                    // repeated with them included, one sixteen-digit reference per created entity.
                    if (smoothPolylineFits.Count > 0)
                        SerializedCapacity.Check(new CreatedEntities(c.OperationId, "committed", false,
                            created.Select(_ => new EntityRef(c.BridgeId, c.DocumentId,
                                "FFFFFFFFFFFFFFFF")).ToArray(),
                            "not_guaranteed", smoothPolylineFits.ToArray()), 224L * 1024L,
                            job.CheckCancellation);
                    // Font coverage is checked on the built entities, and findings passed to
                    // documentation.Add reach the caller as warnings.
                    foreach (var creation in created) FontCoverage.RequireEntity(
                        tr, creation, documentation.Add, job.CheckCancellation);
                    // This is the last cancellation point before the first change. writeStarted
                    // turns true here, so any failure after this line counts as a started write.
                    job.CheckCancellation(); writeStarted = true;
                    _log.Write(job.Operation, job.OriginalRequestId, "append_begin", 0L, "write_open", job.OperationId);
                    var space = (BlockTableRecord)tr.GetObject(dep.Model, OpenMode.ForWrite);
                    // Tolerance frames, extended dimensions and associated dimensions mark
                    // recovery as not guaranteed and add their notices before any entity is
                    // appended.
                    if (c.Entities.Any(e => e is ToleranceSpec or ArcLengthDimensionSpec
                                            or JoggedRadiusDimensionSpec))
                    { recoveryNotGuaranteed = true;
                      documentation.Add("Native feature-control-frame codes and glyphs are retained as supplied; this adapter does not select a GD&T standard or validate design tolerances. Inspect native glyphs, readability and placement. No source association is created. Recovery/Undo is not guaranteed."); }
                    if (c.Entities.Any(e => e is DimensionSpec dimension && dimension.Associations is not null))
                    { recoveryNotGuaranteed = true;
                      documentation.Add("NATIVE_DIMENSION_ASSOCIATION: Native source ObjectIds and object-snap references are retained, rather than replacing measured geometry with coordinates. Native updates can reflow generated dimension graphics/text. Resident native manager anchors and readable owned data are observed; private manager internals are not completely inventoried. Recovery/Undo is not guaranteed; refresh the association token and inspect the result. Pending/unknown never means success or rollback."); }
                    var refs = new EntityRef[created.Count];
                    // Each entity joins the space and the transaction, then gets kind-specific
                    // verification. Dimension blocks are recomputed first, so verification reads
                    // the generated graphics. Any failed verification throws, and the uncommitted
                    // transaction is discarded in finally.
                    for (var i = 0; i < created.Count; i++) {
                        job.CheckCancellation(); space.AppendEntity(created[i]); tr.AddNewlyCreatedDBObject(created[i], true);
                        if (created[i] is Dimension dimension) dimension.RecomputeDimensionBlock(true);
                        if (c.Entities[i] is AngularDimensionSpec or OrdinateDimensionSpec)
                            CadAngularOrdinateCreator.Verify((Dimension)created[i], c.Entities[i], dep.Styles[i]);
                        if (c.Entities[i] is ArcLengthDimensionSpec or JoggedRadiusDimensionSpec)
                            CadExtendedDimensions.VerifyCreated(
                                (Dimension)created[i], c.Entities[i], dep.Styles[i], job.CheckCancellation);
                        if (c.Entities[i] is ToleranceSpec tolerance)
                        { CadToleranceFrame.VerifyCreated(
                              (FeatureControlFrame)created[i], tolerance, dep.Styles[i],
                              job.CheckCancellation);
                          // The same tolerance notice may already have been added before the loop;
                          // the Distinct applied when the result is built removes the duplicate.
                          documentation.Add("Native feature-control-frame codes and glyphs are retained as supplied; this adapter does not select a GD&T standard or validate design tolerances. Inspect native glyphs, readability and placement. No source association is created. Recovery/Undo is not guaranteed.");
                          recoveryNotGuaranteed = true; }
                        if (c.Entities[i] is DimensionSpec linearDimension &&
                            linearDimension.Associations is not null)
                            CadDimensionAssociationWriter.CompleteCreation(
                                (Dimension)created[i], linearDimension,
                                state.Document.Database, tr, job.CheckCancellation);
                        AnnotationCreator.Complete(created[i], c.Entities[i]);
                        // Boundaries resolved in Resolve are attached only now, after the hatch is
                        // in the database.
                        if (dep.HatchBoundaries[i] is { } boundary)
                            CadAssociativeHatch.Complete((Hatch)created[i], boundary,
                                                         tr, job.CheckCancellation);
                        if (c.Entities[i] is MLeaderBlockSpec createdLeader)
                        {
                            CadMLeaderInstance.VerifyCreated((MLeader)created[i], createdLeader,
                                state.Document.Database, tr, job.CheckCancellation);
                            documentation.Add("NATIVE_MLEADER_INSTANCE: The retained native callout content/layout was changed. Arrow targets and actual branches remain; native text/block/dogleg layout may reflow. Read geometry.instance_editing and inspect the useful callout. No source association is created. Native Undo/recovery is not guaranteed.");
                            recoveryNotGuaranteed = true;
                        }
                        if (created[i] is MText createdText &&
                            c.Entities[i] is MTextSpec authoredText)
                            CadMTextCreator.Verify(createdText, authoredText, dep.Styles[i]);
                        // FindIndex finds the report added before append for this index. One
                        // exists because the creation loop added a report for every
                        // SmoothPolylineSpec.
                        if (c.Entities[i] is SmoothPolylineSpec smoothPolyline)
                            smoothPolylineFits[smoothPolylineFits.FindIndex(
                                report => report.entity_index == i)] =
                                CadSmoothPolylineCreator.VerifyCreated(
                                    (Polyline)created[i], smoothPolyline, i, job.CheckCancellation);
                        if (c.Entities[i] is PointSpec nativePoint)
                            CadPointEditor.VerifyCreated((DBPoint)created[i], nativePoint,
                                job.CheckCancellation);
                        if (c.Entities[i] is ConstructionCurve constructionCurve)
                            CadConstructionCurve.VerifyCreated(
                                created[i], constructionCurve, job.CheckCancellation);
                        if (c.Entities[i] is FitSplineSpec nativeFitSpline)
                            CadFitSplineCreator.VerifyCreated(
                                (Spline)created[i], nativeFitSpline, job.CheckCancellation);
                        if (c.Entities[i] is SpatialFitSplineSpec spatialFitSpline)
                            CadSpatialCurveCreator.VerifyCreated(
                                (Spline)created[i], spatialFitSpline, job.CheckCancellation);
                        if (c.Entities[i] is Polyline3dSpec spatialPolyline)
                            CadSpatialCurveCreator.VerifyCreated(
                                (Polyline3d)created[i], spatialPolyline, job.CheckCancellation);
                        if (c.Entities[i] is PeriodicFitSplineSpec periodicFitSpline)
                            CadPeriodicFitSplineCreator.VerifyCreated(
                                (Spline)created[i], periodicFitSpline, job.CheckCancellation);
                        if (c.Entities[i] is EllipseSpec or SplineSpec)
                            CadPlaneCurveGeometry.VerifyCreated(
                                created[i], c.Entities[i], job.CheckCancellation);
                        // Handles exist only after append, so references are built here from the
                        // live handle text, the bridge id and the document id.
                        refs[i] = new EntityRef(_instance, state.Id, created[i].Handle.ToString()); }
                    // Undo history is single_command unless some step raised
                    // recoveryNotGuaranteed; the fit array is null when no smooth polyline was
                    // created.
                    payload = new CreatedEntities(c.OperationId, "committed", false, refs,
                        recoveryNotGuaranteed ? "not_guaranteed" : "single_command",
                        smoothPolylineFits.Count == 0 ? null : smoothPolylineFits.ToArray());
                }
                else if (args is ModifyArguments m)
                {
                    // The modify path resolves its targets, raises recoveryNotGuaranteed for risky
                    // edits, previews, then applies. Every risk check runs before writeStarted is
                    // set.
                    var resolved = CadModifier.Resolve(m, state.Document.Database, tr, job.CheckCancellation);
                    // These are filled only after Apply. The post-commit closure below captures
                    // the variables themselves rather than their current empty values, so it sees
                    // the created and erased handles.
                    var documentationAdditions = Array.Empty<string>();
                    var documentationErasures = Array.Empty<string>();
                    CadSolidReplacement.Plan? replacementPlan = null;
                    // For documented solids, the documentation is snapshotted before any change.
                    // Erase targets that are Solid3d and not themselves documented are collected
                    // for the refresh after commit.
                    if (resolved.DocumentedSolids.Count > 0) {
                        var snapshot = DirectSolidDocumentation.Capture(
                            state.Document, m.Operations.SelectMany(op => op.Handles),
                            job.CheckCancellation);
                        var erasableBodies = m.Operations.OfType<EraseSpec>()
                            .SelectMany(op => op.Handles)
                            .Where(h => !resolved.DocumentedSolids.Contains(h) &&
                                tr.GetObject(resolved.Sources[h], OpenMode.ForRead) is Solid3d)
                            .ToHashSet(StringComparer.Ordinal);
                        recoveryNotGuaranteed = true;
                        postCommitVerification += () =>
                            DirectSolidDocumentation.RefreshAndVerify(state.Document, snapshot,
                                documentationAdditions, documentationErasures,
                                erasableBodies);
                    }
                    // The replacement check wraps any earlier check and runs first, ahead of the
                    // documentation refresh.
                    if (resolved.SolidReplacement is { } replacement) {
                        replacementPlan = replacement;
                        recoveryNotGuaranteed = true;
                        var prior = postCommitVerification;
                        postCommitVerification = () => {
                            CadSolidReplacement.Verify(replacementPlan, state.Document.Database,
                                job.CheckCancellation);
                            prior?.Invoke(); };
                    }
                    // Moving, rotating or scaling a block reference that has attributes marks
                    // recovery as not guaranteed. Example: a block with two attributes and a
                    // RotateSpec listing its handle raises the flag.
                    recoveryNotGuaranteed |= resolved.Blocks.Any(pair => pair.Value.Attributes.Length != 0 &&
                            m.Operations.Any(op => (op is MoveSpec or RotateSpec or ScaleSpec) &&
                                op.Handles.Contains(pair.Key)));
                    // Associative hatches, construction curves, annotations whose placement
                    // changes, and any source with persistent reactors each make rollback
                    // unprovable. The reactor id collection is disposed even if the count test
                    // throws.
                    foreach (var source in resolved.Sources.Values) {
                        var sourceObject = tr.GetObject(source, OpenMode.ForRead);
                        if ((sourceObject is Hatch { Associative: true }) ||
                            (sourceObject is Entity construction &&
                             CadConstructionCurve.Is(construction)))
                            recoveryNotGuaranteed = true;
                        if (sourceObject is Entity annotationSource &&
                            (CadAnnotationTransformEditor.Supported(annotationSource.GetType()) ||
                             CadNativeDimensionBinding.Supported(annotationSource)) &&
                            m.Operations.Any(op => CadAnnotationTransformEditor.Placement(op)
                                && op.Handles.Contains(NanoCAD.Contracts.Validation.NormalizeHandle(
                                                           annotationSource.Handle.ToString()))))
                            recoveryNotGuaranteed = true;
                        var reactors = sourceObject.GetPersistentReactorIds();
                        try { if (reactors.Count > 0) recoveryNotGuaranteed = true; } finally {
                            reactors?.Dispose(); }
                    }
                    // A mirror of a supported annotation type raises the flag and adds that
                    // editor's warnings.
                    if (m.Operations.Any(op => op is Mirror2dSpec && op.Handles.Any(h =>
                            CadAnnotationMirrorEditor.Supported(
                                tr.GetObject(resolved.Sources[h], OpenMode.ForRead).GetType()))))
                    { recoveryNotGuaranteed = true; documentation.AddRange(
                            CadAnnotationMirrorEditor.Warnings()); }
                    if (m.Operations.Any(op => op is ToleranceEdit))
                    { recoveryNotGuaranteed = true; documentation.Add(
                              "Native feature-control-frame codes and glyphs are retained as supplied; this adapter does not select a GD&T standard or validate design tolerances. Inspect native glyphs, readability and placement. No source association is created. Recovery/Undo is not guaranteed."); }
                    // Preview runs before writeStarted is set, so a failure here is reported as a
                    // write that never started.
                    CadModifier.Preview(m, resolved, tr, job.CheckCancellation);
                    job.CheckCancellation(); writeStarted = true;
                    _log.Write(job.Operation, job.OriginalRequestId, "edit_begin", 0L, "write_open", job.OperationId);
                    // created is passed in, so entities made by the edit are disposed in finally
                    // like entities created directly.
                    payload = CadModifier.Apply(m, resolved, tr, created, job, documentation);
                    // Plane-curve transforms are captured while the transaction is open and
                    // verified after it closes, following any earlier checks.
                    if (m.Operations.Any(edit => CadPlaneCurveTransforms.Frame(edit) is not null)) {
                        var planeChecks = CadPlaneCurveTransforms.CaptureCommitted(
                            m, (ModifiedEntities)payload, state.Document.Database, tr,
                            job.CheckCancellation);
                        var priorVerification = postCommitVerification;
                        postCommitVerification = () => {
                            priorVerification?.Invoke();
                            CadPlaneCurveTransforms.VerifyCommitted(
                                planeChecks, state.Document.Database, job.CheckCancellation); }; }
                    // Changed tolerance frames raise the flag and are captured now, for
                    // verification after all previously chained checks.
                    if (((ModifiedEntities)payload).tolerance_changes is { Length: > 0 } payloadChecks)
                    { recoveryNotGuaranteed = true; var toleranceCheck = CadToleranceFrame.CaptureCommitted(
                        payloadChecks, state.Document.Database, tr, job.CheckCancellation);
                        var priorVerification = postCommitVerification;
                        postCommitVerification = () => { priorVerification?.Invoke();
                            CadToleranceFrame.VerifyCommitted(toleranceCheck,
                                state.Document.Database, job.CheckCancellation); }; }
                    documentationAdditions = ((ModifiedEntities)payload).created
                        .Select(reference => reference.handle).ToArray(); documentationErasures =
                        ((ModifiedEntities)payload).erased.Select(reference => reference.handle).ToArray();
                    // The with expression copies the record, changing only undo_history.
                    if (recoveryNotGuaranteed) payload =
                        ((ModifiedEntities)payload) with { undo_history = "not_guaranteed" };
                }
                else if (args is StructureWriteArguments structureWrite)
                {
                    if (referenceDiagnostics) LogPhase("reference_structure_resolve_before");
                    // Resolution warnings go straight into documentation. Preview may build
                    // objects, which are collected in additions for disposal, and LogPhase is
                    // passed down as the checkpoint logger.
                    var resolved = CadStructureWriter.Resolve(
                        structureWrite, state.Document.Database, tr, job.CheckCancellation, documentation.Add);
                    if (referenceDiagnostics) LogPhase("reference_structure_resolve_returned");
                    var structurePreview = CadStructureWriter.Preview(
                        structureWrite, resolved, tr, state.Document.Database,
                        additions, job.CheckCancellation, LogPhase);
                    job.CheckCancellation();
                    writeStarted = true;
                    _log.Write(job.Operation, job.OriginalRequestId, "structure_edit_begin", 0L, "write_open", job.OperationId);
                    payload = CadStructureWriter.Apply(
                        structureWrite, resolved, structurePreview, tr,
                        state.Document.Database, job, LogPhase, documentation, additions);
                    if (recoveryNotGuaranteed) payload =
                        ((ModifiedStructure)payload) with { undo_history = "not_guaranteed" };
                    // Each resolved group adds its own post-commit check. += appends to the
                    // delegate, so the checks run in the order they were added.
                    if (resolved.ViewportClipping.Count > 0)
                        postCommitVerification += () =>
                            CadViewportClipping.VerifyCommitted(
                                resolved.ViewportClipping,
                                state.Document.Database, job.CheckCancellation);
                    if (resolved.NativeStyleLifecycle.Count > 0)
                        postCommitVerification += () =>
                            CadNativeStyleLifecycle.VerifyCommitted(
                                resolved.NativeStyleLifecycle,
                                state.Document.Database, job.CheckCancellation);
                    if (resolved.Viewports.Count > 0)
                        postCommitVerification += () =>
                            CadViewportWriter.VerifyCommitted(
                                resolved.Viewports, structurePreview.Viewports,
                                state.Document.Database, job.CheckCancellation);
                    if (resolved.ViewportLifecycle.Count > 0) {
                        var lifecycleResult = (ModifiedStructure)payload;
                        postCommitVerification += () =>
                            CadViewportLifecycleWriter.VerifyCommitted(
                                resolved.ViewportLifecycle,
                                structurePreview.ViewportLifecycle, lifecycleResult.changes,
                                state.Document.Database, job.CheckCancellation);
                    }
                    // New viewports mark the payload's undo history as not_guaranteed directly,
                    // and their creation is verified after commit.
                    if (resolved.NewViewports.Count > 0) {
                            var result = (ModifiedStructure)payload;
                            payload = result with {
                                undo_history = "not_guaranteed" };
                            postCommitVerification += () =>
                                CadViewportCreator.VerifyCommitted(
                                    resolved.NewViewports, result.changes,
                                    state.Document.Database, job.CheckCancellation); }
                    // Block verification wraps every earlier check, so it runs last, after the
                    // viewport checks.
                    if (resolved.Blocks.Count > 0) {
                        var blockResult = (ModifiedStructure)payload;
                        var priorVerification = postCommitVerification;
                        postCommitVerification = () => {
                            priorVerification?.Invoke();
                            CadBlockWriter.VerifyCommitted(
                                structureWrite, resolved.Blocks, blockResult.changes,
                                state.Document.Database, job.CheckCancellation); };
                    }
                }
                else throw new DomainException("INVALID_ARGUMENT", "Unknown write payload.", false);

                // Warnings are fixed before Commit because the pending result is what gets
                // recorded. The pending-verification notice is removed after commit if the checks
                // pass.
                var warnings = new List<string>(documentation);
                if (recoveryNotGuaranteed)
                    warnings.Add("ROLLBACK_NOT_GUARANTEED: This operation is available, but transactional rollback and Undo cannot be relied on. A started failure may leave partial changes; inspect the document before further writes. Never treat unknown as rolled_back or repeat it with a new operation_id.");
                // MText format warnings are flattened from each change, with null lists skipped,
                // and deduplicated ordinally.
                if (payload is ModifiedEntities mtextPayload &&
                    mtextPayload.mtext_format_changes is { } formatChanges)
                    warnings.AddRange(formatChanges.SelectMany(
                        change => change.warnings ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal));
                if (postCommitVerification is not null)
                    warnings.Add("POST_COMMIT_VERIFICATION_PENDING: Commit is confirmed, but dependent geometry/readback requires transaction disposal. Inspect returned handles before relying on the result.");
                // Distinct drops repeated texts, such as the tolerance notice added by both create
                // branches.
                var pending = Result.Ok(job.OriginalRequestId, payload,
                    Context(state), warnings.Distinct(StringComparer.Ordinal).ToArray());
                // commitAttempted is set before Commit, so an exception from Commit itself is
                // judged as an attempted commit; RecordCommit runs only if Commit returned.
                job.BeginCommit(); commitAttempted = true;
                LogPhase("commit_begin");
                tr.Commit();
                job.RecordCommit(pending);
                LogPhase("commit_recorded");
            }
            catch (DomainException domainException)
            {
                domain = domainException.Error;
                // These source-changed codes set writeStarted and recoveryNotGuaranteed, so the
                // outcome is judged as for a started write without guaranteed recovery, whatever
                // point the exception came from.
                if (domainException.Error.code is "NATIVE_FACE_PROFILE_SOURCE_CHANGED"
                        or "NATIVE_PATH_SOURCE_CHANGED"
                        or "BLOCK_DEFINITION_CHANGED"
                        or "NATIVE_BLOCK_ATTRIBUTE_SOURCE_CHANGED"
                        or "NATIVE_PLANE_TRANSFORM_SOURCE_CHANGED"
                        or "NATIVE_LEGACY_POLYLINE_SOURCE_CHANGED"
                        or "NATIVE_POINT_SOURCE_CHANGED"
                        or "NATIVE_HATCH_SOURCE_CHANGED"
                        or "NATIVE_CURVE_SOURCE_CHANGED"
                        or "NATIVE_CONSTRUCTION_CURVE_SOURCE_CHANGED"
                        or "NATIVE_CURVE_SOLID_SOURCE_CHANGED"
                        or "NATIVE_SOLID_REPLACEMENT_SOURCE_CHANGED")
                {
                    writeStarted = true;
                    recoveryNotGuaranteed = true;
                }
            }
            catch (OperationCanceledException)
            { domain = new DomainError("CANCELLED", "Write cancelled before Commit.", false, null); }
            catch (Teigha.Runtime.Exception ex)
            {
                // Native rejections keep only the ErrorStatus name in the details and log it as a
                // checkpoint.
                domain = new DomainError("TRANSACTION_FAILED", "nanoCAD rejected the write operation.",
                    false, new { api_status = ex.ErrorStatus.ToString() });
                LogPhase($"native_failure_{ex.ErrorStatus}");
            }
            catch (Exception ex)
            { domain = new DomainError("API_EXCEPTION", "Unexpected write failure; see bridge diagnostics.",
                false, new { error_type = ex.GetType().Name }); }
            finally
            {
                // Cleanup runs in order: transaction, then built entities, then preview additions.
                // A transaction disposal failure is stored first, and after that only the first
                // failure is kept. Each disposal is guarded, so one failure does not stop the
                // rest.
                if (domain is not null) LogPhase($"failure_{domain.code}");
                LogPhase("transaction_dispose_begin");
                try { tr?.Dispose(); LogPhase("transaction_disposed"); }
                catch (Exception cleanup) { cleanupFailure = cleanup;
                    LogPhase($"transaction_dispose_failed_{CleanupCode(cleanup)}"); }
                foreach (var e in created) { try { e.Dispose(); } catch (Exception cleanup) { cleanupFailure ??= cleanup; } }
                foreach (var e in additions) {
                    // Extra phases are logged only for reference edits, and only for objects whose
                    // exact type is RasterImageDef, RasterImage or BlockReference.
                    string? phase = referenceDiagnostics
                        ? e.GetType() == typeof(RasterImageDef)
                            ? "reference_owned_raster_definition_dispose"
                            : e.GetType() == typeof(RasterImage)
                            ? "reference_owned_raster_image_dispose"
                            : e.GetType() == typeof(BlockReference)
                            ? "reference_owned_block_reference_dispose" : null
                        : null;
                    try { if (phase is not null) LogPhase(phase + "_before");
                        e.Dispose(); if (phase is not null) LogPhase(phase + "_returned"); }
                    catch (Exception cleanup) { cleanupFailure ??= cleanup; }
                }
                // The final checkpoint names the first cleanup failure by native status or
                // exception type.
                LogPhase(cleanupFailure is null ? "cleanup_complete" : $"cleanup_failed_{CleanupCode(cleanupFailure)}");
            }
            // Native exceptions are named by ErrorStatus and any other exception by its type name.
            string CleanupCode(Exception error) => error is Teigha.Runtime.Exception nativeCleanup ? nativeCleanup.ErrorStatus.ToString() : error.GetType().Name;
            // Every checkpoint is logged as write_checkpoint with zero elapsed time and the phase
            // text as its state.
            void LogPhase(string phase) => _log.Write(job.Operation, job.OriginalRequestId,
                "write_checkpoint", 0L, phase, job.OperationId);
            // A committed result recorded on the job is returned even if an exception was caught
            // after recording, for example a failing checkpoint log after RecordCommit.
            if (job.CommittedResult is { } committed)
            {
                // The transaction is disposed before dependent envelope/geometry
                // verification, so this deliberately follows the first Commit.
                var finished = committed.warnings.ToList();
                // A cleanup failure skips post-commit verification and adds its own notice; the
                // pending-verification notice then stays in the warnings.
                if (cleanupFailure is not null)
                    finished.Add("POST_COMMIT_CLEANUP_FAILED: Commit returned; independently inspect the returned handles.");
                else if (postCommitVerification is not null)
                {
                    // Success removes the pending notice. A failure replaces it with a failure
                    // notice naming the domain code or the exception type.
                    try { postCommitVerification(); finished.Remove("POST_COMMIT_VERIFICATION_PENDING: Commit is confirmed, but dependent geometry/readback requires transaction disposal. Inspect returned handles before relying on the result."); }
                    catch (Exception exception)
                    { finished.Remove("POST_COMMIT_VERIFICATION_PENDING: Commit is confirmed, but dependent geometry/readback requires transaction disposal. Inspect returned handles before relying on the result.");
                      finished.Add("POST_COMMIT_VERIFICATION_FAILED: Objects were committed, but their final state could not be verified. Do not create duplicates or assume rollback; inspect returned handles. " + (exception is DomainException domainException ? domainException.Error.code : exception.GetType().Name));
                      LogPhase("post_commit_verification_failed"); }
                }
                return committed with { warnings = finished.ToArray() };
            }
            // With no recorded commit, WriteRecovery decides from the four flags whether the
            // outcome is unknown. Otherwise the status is rolled_back when writeStarted was set
            // and not_started when it was not. Example: cancelling before append leaves
            // writeStarted false, so the error is CANCELLED with not_started when UnknownFailure
            // returns false.
            bool unknown = WriteRecovery.UnknownFailure(
                writeStarted, commitAttempted, cleanupFailure is not null, recoveryNotGuaranteed);
            // rollback_guaranteed is the inverse of recoveryNotGuaranteed, and cleanup_error
            // carries only the failure's type name.
            return job.Error(unknown ? "WRITE_OUTCOME_UNKNOWN" : domain?.code ?? "API_EXCEPTION",
                unknown ? "Final state is not proven. Rollback may be unavailable and partial changes may remain. Do not retry with a new operation_id."
                    : (domain?.message ?? "Write did not complete."),
                unknown ? "unknown" : writeStarted ? "rolled_back" : "not_started",
                structureReferenceContext, new
                { error = domain, cleanup_error = cleanupFailure?.GetType().Name, rollback_guaranteed = !recoveryNotGuaranteed });
        }
    }
}
