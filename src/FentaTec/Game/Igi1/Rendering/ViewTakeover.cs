namespace FentaTec.Game.Igi1.Rendering;

using FentaTec.Core.Graphics;

/// <summary>
/// What takes the view over: the camera to draw from, and what to hide while it lasts.
/// </summary>
/// <param name="Eye">Supplies the <see cref="Camera3D"/> to draw from, or null for none.</param>
public sealed record ViewTakeover(
    Func<float, Camera3D?> Eye)
{
    /// <summary>Whether the view model is hidden for the duration.</summary>
    public bool HidesViewModel { get; init; } = true;

    /// <summary>Whether the HUD is hidden for the duration.</summary>
    public bool HidesHud { get; init; } = true;
}
