/*
 * Numbers the four viewport overlays, from Binocular at 0 to LaserDesignator at 3.
 */
namespace FentaTec.Game.Igi2.Flow;

/// <summary>The viewport overlays.</summary>
public enum Igi2OverlayType
{
    Binocular = 0,
    Zoom = 1,
    Sniper = 2,
    LaserDesignator = 3,
}
