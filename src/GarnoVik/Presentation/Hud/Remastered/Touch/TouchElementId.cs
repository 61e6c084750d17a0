namespace GarnoVik.Presentation.Hud.Remastered.Touch;

/// <summary>
/// Retained identifiers for every placeable and behaviourally special control.
/// They deliberately do not encode a corner, because a layout store may
/// reposition any control anywhere on the perimeter.
/// </summary>
public enum TouchElementId
{
    /// <summary>
    /// Fire has two ids, left and right, so each one can be placed on its own side.
    /// </summary>
    MovementStick,
    FireRight,
    FireLeft,
    Scope,
    Reload,
    Jump,
    Crouch,
    Peek,
    ZoomIn,
    ZoomOut,
    /// <summary>
    /// The weapon card's own action zone: picks up the weapon the screen is
    /// offering.
    /// </summary>
    WeaponCard,
    Use,
    Pause,
    Map,
    Binoculars,
}
