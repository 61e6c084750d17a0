namespace FentaTec.Rendering;

/// <summary>How much of the HUD is shown.</summary>
public enum HudDensity
{
    /// <summary>
    /// Ordered from the most HUD shown to the least.
    /// </summary>
    Full = 0,
    Contextual = 1,
    Minimal = 2,
}
