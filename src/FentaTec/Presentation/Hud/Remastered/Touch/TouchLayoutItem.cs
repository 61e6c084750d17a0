namespace FentaTec.Presentation.Hud.Remastered.Touch;

/// <summary>Something the touch editor can pick: a control (an added one when <see cref="Extra"/> is not negative) or a HUD readout.</summary>
public readonly record struct TouchLayoutItem(bool IsReadout, TouchControlId Control, HudElement Readout, int Extra = -1)
{
    /// <summary>The item's visible name; an added control is marked as such.</summary>
    public string Name => IsReadout
        ? TouchLayout.Name(Readout)
        : Extra < 0 ? TouchLayout.Name(Control) : TouchLayout.Name(Control) + " (added)";

    /// <summary>Whether this is an added control rather than one of the built-in ones.</summary>
    public bool IsExtra => !IsReadout && Extra >= 0;

    /// <summary>
    /// Readout is filled with an arbitrary value that is ignored, because IsReadout is false.
    /// </summary>
    public static TouchLayoutItem Of(TouchControlId id, int extra = -1) => new(false, id, HudElement.Vitals, extra);

    /// <summary>
    /// Control is an arbitrary value that is ignored for a readout, and Extra keeps -1, so IsExtra
    /// is false.
    /// </summary>
    public static TouchLayoutItem Of(HudElement element) => new(true, TouchControlId.Stick, element);
}
