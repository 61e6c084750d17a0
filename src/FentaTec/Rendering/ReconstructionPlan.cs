namespace FentaTec.Rendering;

/// <summary>What a frame asks of spatial reconstruction.</summary>
public readonly record struct ReconstructionRequest(
    ReconstructionKind Kind,
    DlssQuality Quality,
    int OutputWidth,
    int OutputHeight,
    bool Temporal);

/// <summary>
/// What reconstruction will actually do this frame — the request narrowed by
/// hardware and build availability. Resolution, jitter cadence, colour input
/// and velocity production are all downstream of this, so they are decided
/// from it rather than from the desired quality alone.
/// </summary>
public readonly record struct ReconstructionPlan(
    ReconstructionKind Active,
    int RenderWidth,
    int RenderHeight,
    string Reason)
{
    /// <summary>
    /// A zero render size is what sends Choose down the window-scaled path, so this plan never
    /// supplies a render size even when it is passed alongside temporal reconstruction.
    /// </summary>
    public static ReconstructionPlan Engine(string reason = "") =>
        new(ReconstructionKind.Engine, 0, 0, reason);
}
