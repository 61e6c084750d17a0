namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>The ammunition gauge style shown for a weapon</summary>
public enum HudGauge
{
    /// <summary>
    /// None shows no ammunition gauge.
    /// </summary>
    None,
    Clip,
    Barrel,
    Shell,
    Rocket,
}
