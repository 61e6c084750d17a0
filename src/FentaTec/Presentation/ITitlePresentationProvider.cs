using FentaTec.Core.Diagnostics;
using FentaTec.Core.Threading;
using FentaTec.Engine.Resources;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>Everything optional presentation paths need: the device and one level's identity
/// and source bytes. No scene state and no mutable services.</summary>
/// <remarks>The presence of this request as a parameter is the contract that replaced
/// the old <c>SetOptions</c> mutation: a level's ground cannot reach the device without
/// naming the device. Construction never touches the GPU — device contact happens at
/// presentation composition time (<c>Engine.Composition.LevelPresentationComposer</c>).</remarks>
public readonly record struct GroundPresentationRequest(
    IGraphicsDevice Device,
    FentaTec.Engine.Tasks.GameTask LevelRoot,
    ResourceRegistry Resources,
    IFentaTecLogger Logger);

/// <summary>
/// Explicit title presentation contracts.
///
/// Replaces WireFentaTecGame's service-locator type casts. An item whose
/// BehavioralService supports presentation creates a presentation member the
/// session composes into renderer state — the object renderer never injects
/// itself into level services.
///
/// One rule the runtime
/// hand-off had left open as <c>T?</c> is pinned: **only the object renderer is implicitly
/// constructible by injection.** An optional presentation path remains a missing
/// member — absence, not a throwing constructor and not a silent substitute.
/// Presence of an artefact never enables a path; the title's own behavioral
/// service or inspector does.
/// </summary>
public interface ITitlePresentationProvider
{
    /// <summary>Resolves presence-optional named resources — level object
    /// models — from their owning provider; no file-path guessing and no shared
    /// host-owned resource shape.</summary>
    PresenterRegistry Presenters { get; }

    /// <summary>The level's author scene atmosphere, or absent when the owning
    /// title only recognizes a section level whose properties it does not
    /// decode. Absent leaves the consumer's own default; nothing is
    /// substituted.</summary>
    SceneAtmosphere? ReadAtmosphere(FentaTec.Engine.Tasks.GameTask levelRoot) =>
        null;

    /// <summary>Owner-pinned object shading (terrain-table head), or null to
    /// defer to renderer defaults. Shadows compose separately —
    /// not here.</summary>
    ObjectShading? ReadObjectShading(FentaTec.Engine.Tasks.GameTask levelRoot) =>
        null;

    /// <summary>Model distance-LOD policy: continuous size-per-
    /// distance cut, hold-zone hysteresis, fade dithering. Presence-optional
    /// under the same contract: null disables the LOD component entirely —
    /// detail always, flat selection, no dither, no undecodable path on a
    /// missing artefact. Presence never enables, and no fixed constants are
    /// substituted.</summary>
    /// <param name="services">The level's live services — the
    /// Delta III table publication seam uses the scheduled-event surface for
    /// its single-shot content schedule. Absent for headless consumers.</param>
    ModelLodPolicy? ReadModelLod(
        FentaTec.Engine.Tasks.GameTask levelRoot, ResourceRegistry resources,
        FentaTec.Engine.Titles.IServiceCatalog? services = null) => null;

    /// <summary>One title's dithering pin: the full deferred-lighting
    /// structure that <see cref="ReadObjectShading"/>, <see cref="ReadModelLod"/>
    /// and <see cref="ReadAtmosphere"/> all follow — a level that installed a
    /// lighting presentation member but pinned no sub-composition (a title that
    /// keeps its own scene walk, or whose behaviors do not supply a table)
    /// simply does not dither, and nothing is substituted.</summary>
    /// <remarks>The same <see cref="ReadObjectShading"/> pin also answers the
    /// imposter-alpha dither gate: projecting a faded tree's crop
    /// is one mask fetch per pixel, which this title's deferred composite
    /// multiplies by an off-screen G-buffer and per-light visibility — the
    /// owner answers for its own pipeline behind one flag, and a title that
    /// pins no lighting composition stays dither-free (docs/fentatec/
    /// project-index.md).</remarks>
    DeferredLighting? ReadDeferredLighting(FentaTec.Engine.Tasks.GameTask levelRoot) => null;
}
