namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>Horizontal anchor of a HUD element</summary>
public enum HudEdgeX
{
    /// <summary>
    /// An element is anchored by combining this with HudEdgeY.
    /// </summary>
    Left,
    Centre,
    Right,
}
