namespace FentaTec.UI.Layout;

/// <summary>Whether an element is shown, and whether it keeps its place in the layout while not.</summary>
public enum Visibility
{
    /// <summary>Laid out, drawn and hit tested.</summary>
    Visible,

    /// <summary>Laid out and keeps its space, but neither drawn nor hit tested.</summary>
    Hidden,

    /// <summary>Not drawn, not hit tested, and takes no space.</summary>
    Collapsed,
}
