namespace GarnoVik.Presentation.Hud.Remastered.Touch;

/// <summary>Action role of one circular control cap.</summary>
public enum TouchButton
{
    /// <summary>
    /// Each value names an action, not a screen position; placement lives in TouchElementId and the
    /// layout.
    /// </summary>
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
    /// <summary>
    /// The control that closes the current screen, the same path the
    /// retail back key takes.
    /// </summary>
    Close,
}
