namespace GarnoVik.Presentation.Hud;

/// <summary>
/// Orchestrates the mission's HUD and overlay drawing — every extracted 2D
/// overlay walk, plus the seam call out to the remastered chrome — through
/// one owned batch and one per-frame sink.
/// </summary>
/// <remarks>
/// Placement is preserved from every extracted call site: retail overlays
/// draw at fixed logical coordinates in the top-left (anchor-snapped, with
/// integer upscale) regardless of the window aspect, true-colour washes cover
/// everything but the under-water pass (which wraps only itself), and the
/// remastered chrome draws last.
/// </remarks>
public interface IHudOverlay : IDisposable
{
    /// <summary>
    /// Draws the full frame, then ends the batch.
    /// </summary>
    void Draw(in HudOverlayFrame frame);
}
