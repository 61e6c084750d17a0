namespace FentaTec.UI.Widgets;

/// <summary>
/// The visual style a <see cref="Button"/> draws in. The screens name the same styles in their own
/// words; those names are aliases of the style they draw as.
/// </summary>
public enum ButtonAccent
{
    /// <summary>A list row: a tinted fill with an accent bar at its left edge while highlighted or selected.</summary>
    Row,

    /// <summary>An accent plate with its bottom-right corner cut, the caption in the ink on the accent.</summary>
    Solid,

    /// <summary>A one-pixel rule around transparency with the same cut corner.</summary>
    Ghost,

    /// <summary>An accent rule around transparency, washed with the accent on highlight.</summary>
    Outline,

    /// <summary>A copper rule and caption, for an irreversible action.</summary>
    Destructive,

    /// <summary>The caption alone, muted at rest and bright when highlighted.</summary>
    Text,

    /// <summary>The caption alone in the accent, left-aligned.</summary>
    Link,

    /// <summary>The caption alone, the selected one underlined by an accent rule.</summary>
    Underline,

    /// <summary>Same as <see cref="Solid"/>: the main action.</summary>
    Primary = Solid,

    /// <summary>Same as <see cref="Solid"/>: the confirming choice.</summary>
    Affirm = Solid,

    /// <summary>Same as <see cref="Ghost"/>: a secondary action.</summary>
    Secondary = Ghost,

    /// <summary>Same as <see cref="Ghost"/>.</summary>
    Neutral = Ghost,

    /// <summary>Same as <see cref="Ghost"/>: the choice that declines.</summary>
    Negative = Ghost,

    /// <summary>Same as <see cref="Ghost"/>: a quiet way back.</summary>
    Paper = Ghost,

    /// <summary>Same as <see cref="Outline"/>: a secondary action drawn in the accent.</summary>
    NeutralStrong = Outline,

    /// <summary>Same as <see cref="Outline"/>: a ghost button that is switched on.</summary>
    GhostActive = Outline,

    /// <summary>Same as <see cref="Destructive"/>.</summary>
    Danger = Destructive,

    /// <summary>Same as <see cref="Text"/>.</summary>
    Muted = Text,

    /// <summary>Same as <see cref="Text"/>.</summary>
    Quiet = Text,

    /// <summary>Same as <see cref="Text"/>: a header utility button.</summary>
    Cyan = Text,

    /// <summary>Same as <see cref="Text"/>: no face of its own.</summary>
    Transparent = Text,

    /// <summary>Same as <see cref="Underline"/>: a header tab.</summary>
    Selection = Underline,
}
