namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>
/// One drawable glyph, named so its owner holds a name rather than pixels.
/// Stateful knobs keep the name and let the presentation layer recolour it every frame;
/// the stock ones keep a single usable background and draw it directly.
/// </summary>
/// <param name="Name">The icon's registered name in the draw resolver; empty for <see cref="None"/>.</param>
public readonly record struct HudIcon(string Name)
{
    /// <summary>An icon that draws nothing, for a state with no glyph of its own.</summary>
    public static HudIcon None { get; } = new(string.Empty);

    /// <summary>Whether this names a glyph at all.</summary>
    public bool IsSome => !string.IsNullOrEmpty(Name);
}
