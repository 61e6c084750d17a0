namespace FentaTec.UI.Editor.Widgets;

using FentaTec.UI.Kit;

/// <summary>
/// One row of a command palette: what it says, what running it does, and the little that helps pick it
/// out at a glance (detail, key bind, icon, and whether it can run right now).
/// </summary>
public sealed record PaletteEntry(string Title, Action Run)
{
    public string? Detail { get; init; }

    public string? Shortcut { get; init; }

    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public KitIcon Icon { get; init; }

    /// <summary>
    /// Enabled unless set otherwise with an initializer.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
}
