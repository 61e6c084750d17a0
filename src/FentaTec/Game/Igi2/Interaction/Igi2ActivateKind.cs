using FentaTec.Engine.Tasks;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// The active-window cursor modes.
/// </summary>
public enum Igi2ActivateKind
{
    /// <summary>Nothing active.</summary>
    None = ActiveWindowCursorKind.None,

    /// <summary>Main-menu buttons, hotspots and the inventory selectables.</summary>
    Main = ActiveWindowCursorKind.Main,

    /// <summary>Weapon pick-up windows.</summary>
    Crosshair = ActiveWindowCursorKind.Crosshair,

    /// <summary>Level spot windows.</summary>
    Spot = ActiveWindowCursorKind.Spot,
}
