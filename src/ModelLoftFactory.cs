/*
 * Creates and checks native loft features. Append resolves guide and path handles to object ids in
 * a short transaction and creates one sketch profile per section. It then adds the loft with the
 * first profile as its start and sets the mode to path, guide rails or plain sections. Verify
 * later compares the rebuilt feature against the same spec, so both methods must choose the mode
 * the same way.
 */
using System;
using System.Linq;
using Multicad;
using Multicad.DatabaseServices;
using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge
{
    internal static class ModelLoftFactory
    {
        /// <summary>
        /// Each guide handle group resolves to its own id array, and the path handle, when present,
        /// is appended as a one-element group after the guides.
        /// </summary>
        internal static McObjectId[][] ResolvePaths(ModelLoftSpec s, DocumentState state,
            Teigha.DatabaseServices.Transaction tx) => (s.GuideHandles
            .Concat(s.PathHandle == null ? Array.Empty<string[]>() : new[] { new[] { s.PathHandle } })).Select(p =>
                ModelSweepFactory.ResolvePaths(p, state, tx)).ToArray();

        internal static (PlanarSketch sketch, LoftFeature loft, SketchProfile first) Append(
            Mc3dSolid body, ModelLoftSpec s, DocumentState state, Action cancel,
            Action<string> trace,
            Action<PlanarSketch, SketchProfile>? observeConstruction = null)
        {
            McObjectId[][] paths;
            using (Teigha.DatabaseServices.Transaction tx =
                state.Document.Database.TransactionManager.StartTransaction())
            {
                // The transaction covers only id resolution and is closed before any feature is
                // created.
                paths = ResolvePaths(s, state, tx);
            }
            (PlanarSketch sketch, SketchProfile profile)[] sections = s.Sections.Select(section =>
                ModelExtrusionFactory.CreateProfile(body, section, cancel, trace,
                    observeConstruction: observeConstruction)).ToArray();
            // Sections must be non-empty: the first profile is the loft start and the rest follow
            // in order, so an empty array fails at index 0.
            LoftFeature? loft = body.AddLoftFeature(sections[0].profile.ID,
                sections.Skip(1).Select(p => p.profile.ID).ToArray());
            if (loft == null) throw new DomainException("MODEL_UPDATE_FAILED",
                "Native loft was not created.");
            loft.Name = "Loft";
            // The loft is forced open with no end conditions, and Verify rejects any closed
            // feature.
            loft.Closed = false;
            loft.FirstSectionCondition = LoftCondition.None;
            loft.LastSectionCondition = LoftCondition.None;
            if (s.PathHandle != null)
            {
                loft.LoftType = LoftType.Path;
                loft.Path = new() { ID = paths[^1][0] };
            }
            else if (paths.Length != 0)
            {
                loft.LoftType = LoftType.Guide;
                foreach (McObjectId[] rail in paths)
                {
                    // Rails are added one at a time; a false return throws at once, so no later
                    // rails are added.
                    if (!loft.AddGuideRailsParams(rail.Select(id => new McGeomParam { ID = id }).ToList()))
                        throw new DomainException("MODEL_UPDATE_FAILED",
                            "Native loft rejected a guide rail.");
                }
            }
            else loft.LoftType = LoftType.Sections;
            trace("loft_created");
            return (sections[0].sketch, loft, sections[0].profile);
        }

        internal static void Verify(LoftFeature f, ModelLoftSpec s)
        {
            if (f.Status.ToString() != "Ok" || f.ProfileID.IsNull || f.Closed ||
                f.SectionsCount != s.Sections.Length)
                throw new DomainException("MODEL_UPDATE_FAILED",
                    "Native loft failed to rebuild or lost its profile.");
            // A path wins over guides, and guides win over plain sections, which is the same order
            // Append uses.
            LoftType expected = s.PathHandle != null ? LoftType.Path :
                s.GuideHandles.Length != 0 ? LoftType.Guide : LoftType.Sections;
            if (f.LoftType != expected || f.GuideRailsCount != s.GuideHandles.Length)
                throw new DomainException("MODEL_UPDATE_FAILED",
                    "Loft path/guide mode differs from requested mode.");
        }
    }
}
