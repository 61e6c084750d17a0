namespace GarnoVik.Presentation.Hud.Remastered;

/// <summary>How the player is currently standing.</summary>
public enum HudStance
{
    /// <summary>
    /// None means no stance is shown, for example when there is no player.
    /// </summary>
    None,

    Standing,
    Running,
    Crouching,
    Prone,
    Flying,
}
