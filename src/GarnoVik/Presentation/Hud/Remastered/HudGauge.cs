namespace GarnoVik.Presentation.Hud.Remastered;

/// <summary>Which bar the ammo panel fills.</summary>
public enum HudGauge
{
    /// <summary>
    /// None means the ammo panel draws no bar, for a weapon that has no magazine to show.
    /// </summary>
    None,

    Clip,
    Barrel,
    Shell,
    Rocket,
}
