namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>The match buttons shown on the touch layout</summary>
[Flags]
public enum TouchMatchButtons
{
    /// <summary>
    /// Flags, so several match buttons can be shown together.
    /// </summary>
    None = 0,
    Scoreboard = 1,
    Buy = 2,
    Team = 4,
    Drop = 8,
    /// <summary>The chat line's button, offered in versus matches.</summary>
    Chat = 16,
}
