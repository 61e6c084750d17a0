namespace FentaTec.Presentation.Hud;

/// <summary>An overlay drawn over the HUD frame.</summary>
public interface IHudOverlay : IDisposable
{
    /// <summary>
    /// Drawn after the HUD frame, so the overlay lands on top of it.
    /// </summary>
    void Draw(in HudOverlayFrame frame);
}
