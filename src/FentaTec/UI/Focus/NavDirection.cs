namespace FentaTec.UI.Focus;

/// <summary>A menu navigation step, from arrow keys, the D-pad or the left stick.</summary>
public enum NavDirection
{
    /// <summary>Towards the top of the screen.</summary>
    Up,

    /// <summary>Towards the bottom of the screen.</summary>
    Down,

    /// <summary>Towards the left of the screen.</summary>
    Left,

    /// <summary>Towards the right of the screen.</summary>
    Right,
}
