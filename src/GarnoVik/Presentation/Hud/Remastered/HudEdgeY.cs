namespace GarnoVik.Presentation.Hud.Remastered;

/// <summary>Where along a vertical screen edge a panel anchors.</summary>
public enum HudEdgeY
{
    /// <summary>
    /// Vertical anchor; combined with HudEdgeX it places a panel on the perimeter.
    /// </summary>
    Top,
    Middle,
    Bottom,
}
