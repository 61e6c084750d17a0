namespace FentaTec.UI.Screens;

/// <summary>Where a <see cref="Screen"/> is in its life on a <see cref="ScreenStack"/>.</summary>
public enum ScreenPhase
{
    /// <summary>Fading in; takes no input until the transition completes.</summary>
    Entering,

    /// <summary>On top and taking input.</summary>
    Active,

    /// <summary>Kept alive under another screen; takes no input.</summary>
    Covered,

    /// <summary>Fading out; dropped from the stack once the transition reaches zero.</summary>
    Exiting,
}
