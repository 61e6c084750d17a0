namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>Vertical anchor of a HUD element</summary>
public enum HudEdgeY
{
    /// <summary>
    /// An element is anchored by combining this with HudEdgeX.
    /// </summary>
    Top,
    Middle,
    Bottom,
}
