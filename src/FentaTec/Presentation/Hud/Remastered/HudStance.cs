namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>The player stance the HUD shows</summary>
public enum HudStance
{
    /// <summary>
    /// None hides the stance readout.
    /// </summary>
    None,
    Standing,
    Running,
    Crouching,
    Prone,
    Flying,
}
