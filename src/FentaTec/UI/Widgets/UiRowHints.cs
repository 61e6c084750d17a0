namespace FentaTec.UI.Widgets;

/// <summary>When a control row draws its hint line under the caption.</summary>
public enum UiRowHints
{
    /// <summary>Never under the caption; the hint is left to the tooltip.</summary>
    Auto,

    /// <summary>While the row holds focus or the pointer is over it.</summary>
    Focused,

    /// <summary>Always.</summary>
    Always,
}
