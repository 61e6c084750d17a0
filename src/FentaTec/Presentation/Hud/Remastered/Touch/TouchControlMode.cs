namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>Which set of touch controls is active</summary>
public enum TouchControlMode
{
    /// <summary>
    /// None shows no touch controls.
    /// </summary>
    None,
    Pointer,
    Play,
    Cutscene,
    Computer,
    Edit,
}
