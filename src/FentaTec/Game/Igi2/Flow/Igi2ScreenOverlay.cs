namespace FentaTec.Game.Igi2.Flow;

using FentaTec.Scripting.Runtime;

/// <summary>The gunner/laser full-screen view, poseable by script (<c>TScnOverlay</c>).</summary>
public sealed class Igi2ScreenOverlay
{
    /// <summary>
    /// Null means no overlay is up; Show can also pass null for an overlay type out of range.
    /// </summary>
    public Igi2OverlayType? Overlay { get; private set; }
    public bool ShowsDistance { get; private set; }

    /// <summary>Whether the infrared pass is on over the screen — set by the <c>OverlayHolder</c> tasks the level runs every tick.</summary>
    public bool IsInfrared { get; set; }

    /// <summary>Turns an overlay on over the screen.</summary>
    public void Show(Igi2OverlayType? overlay, bool showsDistance)
    {
        Overlay = overlay;
        ShowsDistance = showsDistance;
    }

    /// <summary>Turns it off again.</summary>
    public void Hide()
    {
        // Hiding also drops the infrared pass, so the next Show starts without it until a holder
        // sets it again.
        Overlay = null;
        ShowsDistance = false;
        IsInfrared = false;
    }

    /// <summary>The level's overlay constants, which scripts name as <c>OVERLAY_*</c>.</summary>
    public static void RegisterConstants(NativeRegistry natives)
    {
        ArgumentNullException.ThrowIfNull(natives);
        // Only these two values are named for scripts; other overlay values reach Show only
        // through a holder's OverlayType.
        natives.RegisterConstant("OVERLAY_ZOOM", 1);
        natives.RegisterConstant("OVERLAY_LASERDESIGNATOR", 3);
    }
}
