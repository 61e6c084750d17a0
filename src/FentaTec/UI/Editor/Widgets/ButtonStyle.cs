namespace FentaTec.UI.Editor.Widgets;

/// <summary>
/// Picks the fill and border a button is drawn with. Flat exists for buttons on already-filled
/// surfaces.
/// </summary>
public enum ButtonStyle
{
    /// <summary>Steel fill, slate border.</summary>
    Standard,

    /// <summary>The editor's accent fill — Apply buttons, the active tool, a selected filter.</summary>
    Primary,

    /// <summary>For buttons inside a surface that is itself fill-backed (a menu popup's rows): a
    /// Standard button would stack a button fill on the popup's fill and lose the surface edge.</summary>
    Flat,
}
