/*
 * Lists the actions a touch button triggers; values run from 0 in declared order, so inserting or
 * reordering members renumbers them.
 */
namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>The actions a touch button can trigger</summary>
public enum TouchButton
{
    Fire,
    Scope,
    Reload,
    Jump,
    Crouch,
    Use,
    Weapon,
    Peek,
    Pause,
    Map,
    Binoculars,
    ZoomIn,
    ZoomOut,
    Close,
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
