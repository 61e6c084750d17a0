namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>The theme, icons and model the touch HUD draws from</summary>
public interface ITouchHudSource
{
    /// <summary>
    /// All three must be available before the touch HUD draws.
    /// </summary>
    HudTheme Theme { get; }
    IHudIconSource Icons { get; }
    HudModel Model { get; }
}
