using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// Temporal anti-aliasing, history and reconstruction control.
/// </summary>
public partial interface ITemporalDevice
{
    /// <summary>
    /// Updates lightweight temporal AA settings. Full passes are inert when disabled or when history
    /// is invalid; enabling transient passes resets stale history.
    /// </summary>
    /// <param name="projection">Column-vector clip = projection · view-space point, the projection the frame draws with (clip row-loaded convention).</param>
    void SetTemporalAntiAliasing(in TemporalAaSettings settings, in Matrix4f projection, Vector3d cameraPosition, Matrix3f viewToWorld);

    /// <summary>
    /// Discards temporal continuity without disabling TAA: the next full-AA frame re-seeds
    /// its history from the current view, and every frame already in flight - recorded,
    /// submitted, or still on the GPU, normal blend included - is keyed back through that
    /// invalidated history. Calling this on a backend with a history resets nothing it does
    /// not own (software has no temporal state); the reason is diagnostic.
    /// </summary>
    void ResetHistory(HistoryResetReason reason);

    /// <summary>
    /// The providers configured for each element of a planned set - supporting and declining
    /// alike, so a diagnostic surface renders "Ray Reconstruction: unavailable - driver 551
    /// revoked" without re-querying the device. Providers with nothing to report (Vulkan, the
    /// hardware-free backends) are absent rather than empty. Read-only, and outside any frame.
    /// </summary>
    System.Collections.Generic.IReadOnlyDictionary<ReconstructionKind, string> ReconstructionSupport { get; }

    /// <summary>
    /// Resolves a planned set against the device's hardware checks, a question the pure
    /// selection in the Temporal library cannot ask: no hardware or SDK path, or no
    /// devirtualized motion, reprojects instead and says so; DLSS Ray Reconstruction falls
    /// back to plain DLSS. The result is the plan that runs.
    /// </summary>
    ReconstructionPlan PlanReconstruction(in ReconstructionRequest request);

    /// <summary>
    /// True when reconstruction owns lighting and the device adds no visual signal - the installed
    /// neural path vetoed its extra inputs (which is also how reactive and FrameDepth are suppressed,
    /// and how a HUD layer declines to compose). Copied into the history-provenance verdict: supplied
    /// inputs are recorded blocks either way, only this consumption marker changes.
    /// </summary>
    bool RawLighting { get; }
}
