namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>Corner style of a HUD panel</summary>
public enum HudCorner
{
    /// <summary>
    /// Corner style of a panel.
    /// </summary>
    Cut,
    Chamfer,
}
