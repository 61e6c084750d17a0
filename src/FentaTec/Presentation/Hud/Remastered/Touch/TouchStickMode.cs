namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>Whether the movement stick follows the touch or stays put</summary>
public enum TouchStickMode
{
    /// <summary>
    /// Floating follows the touch; Fixed keeps the stick in its set place.
    /// </summary>
    Floating,
    Fixed,
}
