/*
 * Identifies each on-screen touch control; with Stick first and FireLeft and no Close, its values
 * do not line up with TouchButton's.
 */
namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>Identifies each on-screen touch control</summary>
public enum TouchControlId
{
    Stick,
    Fire,
    FireLeft,
    Scope,
    Reload,
    Jump,
    Crouch,
    Peek,
    Use,
    Weapon,
    Pause,
    Map,
    Binoculars,
    ZoomIn,
    ZoomOut,
    Talk,
    Chat,
    Scoreboard,
    Buy,
    Team,
    Drop,
    Flashlight,
    WalkRun,
    PreviousWeapon,
    WeaponWheel,
    QuickSave,
    QuickLoad,
}
