namespace GarnoVik.Presentation.Hud.Remastered.Touch;

/// <summary>
/// The visible input contexts used by the overlay.  Cutscene mode owns
/// no controls because SkipCutScene remains keyboard-only by design.
/// </summary>
public enum TouchControlMode
{
    /// <summary>
    /// None shows no controls at all; Pointer offers pointer input without the play controls.
    /// </summary>
    None,
    Pointer,
    /// <summary>
    /// Play is the only mode with the movement pad and the combat controls.
    /// </summary>
    Play,
    Cutscene,
    /// <summary>
    /// The computer screen's pointer-only mode: card and tile hit areas only,
    /// no movement pad, and the two controls the retail cursor owns statically
    /// (the maximise/restore corner, and Y toggling the text card) left off
    /// the screen entirely.
    /// </summary>
    Computer,
    /// <summary>
    /// The armoury customisation screen's pointer-only mode: the icon grid the
    /// live mouse picks cells on, plus the one close card the retail Esc
    /// handler answers.
    /// </summary>
    Customizing,
}
