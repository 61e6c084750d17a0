namespace GarnoVik.Presentation.Hud.Remastered;

/// <summary>Where along a horizontal screen edge a panel anchors.</summary>
public enum HudEdgeX
{
    /// <summary>
    /// Horizontal anchor; combined with HudEdgeY it places a panel on the perimeter.
    /// </summary>
    Left,
    Centre,
    Right,
}
