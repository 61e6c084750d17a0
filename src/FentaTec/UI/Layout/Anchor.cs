namespace FentaTec.UI.Layout;

/// <summary>
/// Relative placement of a child inside a <see cref="Canvas"/>: the fractions of the parent
/// its edges pin to, plus a margin in logical pixels that the layout context scales.
/// </summary>
public readonly record struct Anchor(UiVec2 Min, UiVec2 Max, Thickness Margin = default)
{
    /// <summary>Fills the parent.</summary>
    public static Anchor Fill => new(UiVec2.Zero, UiVec2.One);

    /// <summary>Fills the parent inset on all sides by the same amount.</summary>
    public static Anchor Filled(float inset) => new(UiVec2.Zero, UiVec2.One, new Thickness(inset));

    /// <summary>A point — both edges pinned to the same spot.</summary>
    public static Anchor Point(float x, float y) => new(new UiVec2(x, y), new UiVec2(x, y));
}
