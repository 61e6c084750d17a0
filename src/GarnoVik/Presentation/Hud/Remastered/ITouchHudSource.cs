using GarnoVik.Rendering;
namespace GarnoVik.Presentation.Hud.Remastered;

/// <summary>
/// Read-only renderer and simulation surface consumed by the touch overlay.
/// </summary>
public interface ITouchHudSource
{
    /// <summary>
    /// Read-only: the touch overlay takes theme, icons and model from here and never writes them.
    /// </summary>
    HudTheme Theme { get; }
    IHudIconSource Icons { get; }
    HudModel Model { get; }
}
