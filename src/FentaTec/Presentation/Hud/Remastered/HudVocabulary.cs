using FentaTec.Core.Graphics;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>
/// Where a piece of panel art sits on the screen.
/// </summary>
public readonly record struct HudAnchor(
    HudEdgeX EdgeX, float X,
    HudEdgeY EdgeY, float Y)
{
    /// <summary>
    /// The screen position this anchor resolves to. <paramref name="scale"/>
    /// is applied to the offsets only, not to the screen edges.
    /// </summary>
    public (float X, float Y) Resolve(float width, float height, float scale)
    {
        // Right and any other edge value measure inward from the far edge: with width 1280, X 40
        // and scale 1.5 this gives 1280 - 60 = 1220.
        float x = EdgeX switch
        {
            HudEdgeX.Left => X * scale,
            HudEdgeX.Centre => width * 0.5f + X * scale,
            _ => width - X * scale,
        };
        // Bottom and any other edge value count up from the screen's height, so a positive Y moves
        // the point toward the top.
        float y = EdgeY switch
        {
            HudEdgeY.Top => Y * scale,
            HudEdgeY.Middle => height * 0.5f + Y * scale,
            _ => height - Y * scale,
        };
        return (x, y);
    }
}

/// <summary>
/// A theme's colours, in game terms rather than drawing terms.
/// </summary>
public sealed record HudPalette(
    Bgra32 Primary,
    Bgra32 Dim,
    Bgra32 Highlight,
    Bgra32 Accent,
    Bgra32 Danger,
    Bgra32 Glass,
    Func<float, Bgra32> Health,
    Func<float, Bgra32> Visibility);

/// <summary>
/// A theme's HUD-wide ornament.
/// </summary>
public sealed record HudMotifs(
    HudCorner Corner,
    float CornerSize,
    float Hairline,
    float BracketLength,
    bool Shimmer,
    bool DoubleRules);

/// <summary>
/// One theme's full presentation of the HUD: how the data is drawn, where it
/// sits, and what frames it.
/// </summary>
public sealed record HudTheme(
    string Name,
    int AuthoredWidth,
    int AuthoredHeight,
    HudPalette Palette,
    HudMotifs Motifs,
    HudFxSettings Fx,
    IReadOnlyDictionary<HudElement, HudAnchor> Anchors)
{
    /// <summary>The screen height, in pixels, the HUD is designed for.</summary>
    public const float DesignHeight = 720f;

    /// <summary>The scale this theme draws <paramref name="requested"/> at.</summary>
    public int ScaleFor(int requested, int width, int height)
        => UiScale.Resolve(requested, width, height, AuthoredWidth, AuthoredHeight);

    /// <summary>Where an element sits, or <c>null</c> when the theme has no anchor for it.</summary>
    public (float X, float Y)? Place(HudElement element, float width, float height, float scale)
        => Anchors.TryGetValue(element, out HudAnchor anchor)
            ? anchor.Resolve(width, height, scale)
            : null;
}

/// <summary>
/// Draws an <see cref="HudIcon"/> by its shape name rather than by sprite index.
/// </summary>
public interface IHudIconSource
{
    /// <summary>
    /// Whether <paramref name="icon"/> draws with this source, and at what size.
    /// </summary>
    bool TryMeasure(HudIcon icon, out float width, out float height);

    /// <summary>
    /// Whether a call is valid for an icon that TryMeasure rejected is not fixed here; callers
    /// measure first.
    /// </summary>
    void Draw(SpriteBatch batch, HudIcon icon, float x, float y, float scale, Bgra32 colour);

    /// <summary>
    /// The sprite this icon draws as, for consumers that need one rather than
    /// a draw call. <c>null</c> when the icon draws by shape, or carries no art.
    /// </summary>
    SpriteResource? Resolve(HudIcon icon) => null;
}
