namespace GarnoVik.Presentation.Hud.Remastered;

/// <summary>The shape the chrome cuts out of each panel's corners.</summary>
public enum HudCorner
{
    /// <summary>The strip steps back diagonally at every corner.</summary>
    Chamfer = 1,

    /// <summary>The opposite corner of each side is removed outright.</summary>
    Cut = 0,
}
