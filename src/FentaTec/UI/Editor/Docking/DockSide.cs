namespace FentaTec.UI.Editor.Docking;

/// <summary>Where a panel means to go on a <see cref="DockHost"/>.</summary>
public enum DockSide
{
    /// <summary>
    /// The edge of the host the panel attaches to.
    /// </summary>
    Left,
    Right,
    Top,
    Bottom,
}
