using FentaTec.Core.Graphics;
using FentaTec.Formats.Sprites;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;
using FentaTec.UI;
using FentaTec.UI.Layout;
using FentaTec.Presentation.Hud.Remastered.Touch;

namespace FentaTec.Presentation.Hud.Remastered;

/// <summary>
/// Everything an element draws through for one frame: where to put things and what the contract
/// named them, read from the one <see cref="HudTheme"/> rather than remembered by each element.
/// Here the answer is a pixel, for the few marks the retained layout tree had no call to own
/// (the miner's diamonds).
/// </summary>
public sealed class HudDrawContext
{
    // Whether an element's own scale and opacity are currently applied.
    private bool _inElement;

    internal HudDrawContext(
        SpriteBatch batch,
        UiPainter painter,
        HudTheme theme,
        HudFonts fonts,
        IHudIconSource icons,
        HudReactiveState reactive,
        float width,
        float height,
        float scale)
    {
        Batch = batch;
        Painter = painter;
        Theme = theme;
        Fonts = fonts;
        Icons = icons;
        Reactive = reactive;
        Width = width;
        Height = height;
        Scale = scale;
    }

    /// <summary>The sprite batch the chrome draws through (flat hexagons, frames, bars).</summary>
    public SpriteBatch Batch { get; }

    /// <summary>The retained GUI runtime, reserved for the text and widgets that want a laid-out box.</summary>
    public UiPainter Painter { get; }

    /// <summary>The resolved theme: colours, tint and placement tables.</summary>
    public HudTheme Theme { get; }

    /// <summary>The role fonts, already laid out.</summary>
    public HudFonts Fonts { get; }

    /// <summary>Where the contract's icon names resolve to drawable icons.</summary>
    public IHudIconSource Icons { get; }

    /// <summary>The reactive channels every element reads: time, damage, locks, modes, weather.</summary>
    public HudReactiveState Reactive { get; }

    /// <summary>The surface width, pixels.</summary>
    public float Width { get; }

    /// <summary>The surface height, pixels.</summary>
    public float Height { get; }

    /// <summary>The surface scale factor, the shell's own.</summary>
    public float Scale { get; }

    /// <summary>The opacity of the part of the element currently being drawn, folded into every icon.</summary>
    public float PartOpacity { get; internal set; } = 1f;

    /// <summary>The opacity the element has over the scene behind it, folded into every icon.</summary>
    public float Behind { get; set; } = 1f;

    /// <summary>The layout editor's state this frame, or <c>null</c> when no layout applies.</summary>
    public HudLayoutOverrides Layout { get; init; }

    /// <summary>Smoothed copies of the icon sprites, or <c>null</c> to let the icon source draw them.</summary>
    public HudSmoothSprites Smooth { get; init; }

    /// <summary>
    /// The multiplier from design pixels to this frame's pixels: the surface scale against the theme's
    /// authored height, times the open element's own scale (see <see cref="BeginElement"/>).
    /// </summary>
    public float DesignScale => (Scale * Theme.AuthoredHeight / 720f) * _elementScale;

    // The multiplier applied to DesignScale while an element is open; 1 when nothing is open.
    private float _elementScale = 1f;

    // The open element's opacity: its own, HiddenOpacity when the layout hides it, or 1 otherwise.
    private float _elementOpacity = 1f;

    /// <summary>
    /// Whether the per-shell shader backdrop (CE's <c>UIBackground</c> quads) is drawn this frame.
    /// </summary>
    public bool ShaderBackdrop { get; init; }

    /// <summary>The flat opacity an element the layout has hidden is drawn at.</summary>
    private const float HiddenOpacity = 0.28f;

    /// <summary>
    /// Applies <paramref name="element"/>'s scale and opacity from <see cref="Layout"/> until
    /// <see cref="EndElement"/>. No-op unless <see cref="Layout"/> is set or while an element is already open.
    /// </summary>
    public void BeginElement(HudElement element)
    {
        // Nesting is refused, so an inner Begin cannot overwrite the outer element's scale and
        // opacity, and the matching Push/Pop stays balanced.
        if (Layout is not { } layout || _inElement)
        {
            return;
        }

        // Resolve is asked every frame, so the editor's changes show up immediately.
        var placement = layout.Layout.Resolve(element);
        _elementScale = placement.Scale;
        // A hidden element is drawn faint instead of not at all; this only shows while it still
        // gets a place, which Place grants only with the editor open.
        _elementOpacity = placement.Visible ? placement.Opacity : HiddenOpacity;
        _inElement = true;
        // The painter's opacity stack is pushed here and must be popped by EndElement, or every
        // later draw inherits this fade.
        Painter.PushOpacity(_elementOpacity);
    }

    /// <inheritdoc cref="BeginElement"/>
    public void EndElement()
    {
        // With no element open there was no push, so popping would unbalance the painter's stack.
        if (!_inElement)
        {
            return;
        }

        Painter.PopOpacity();
        // Scale and opacity go back to neutral so draws made outside any element are unaffected.
        _elementScale = 1f;
        _elementOpacity = 1f;
        _inElement = false;
    }

    /// <summary>
    /// Records <paramref name="element"/>'s drawn box in <see cref="HudLayoutOverrides.Boxes"/> so the layout
    /// menu reads the same place the draw just went. No-op unless <see cref="Layout"/> is set.
    /// </summary>
    public void Report(HudElement element, UiRect box)
    {
        if (Layout is { } layout)
        {
            // The last report of the frame for an element wins; boxes are never removed here, so
            // an element that stops drawing keeps its old box.
            layout.Boxes[element] = box;
        }
    }

    /// <summary>
    /// <paramref name="icon"/> drawn at <paramref name="scale"/> centred on (<paramref name="x"/>,
    /// <paramref name="y"/>), in <paramref name="colour"/> faded by <see cref="PartOpacity"/>,
    /// <see cref="Behind"/> and the open element's own opacity.
    /// </summary>
    public void DrawIcon(HudIcon icon, float x, float y, float scale, Bgra32 colour)
    {
        // A smoothed copy of the icon's sprite, where there is one, draws its first frame; otherwise the
        // icon source draws the icon itself.
        if (Smooth is { } smooth && Icons.Resolve(icon) is { Asset.Frames.Count: > 0 } asset
            && smooth.Get(asset) is { } resource)
        {
            // Only the first frame is used, so an animated sprite draws still on this path.
            var frame = resource.Asset.Frames[0];
            resource.DrawFrame(
                Batch,
                in frame,
                x,
                y,
                scale,
                scale,
                Fade(colour, PartOpacity * Behind * _elementOpacity),
                BlendMode.AlphaBlend);
        }
        else
        {
            // Both paths apply the same combined fade, so switching smoothing on or off does not
            // change the alpha.
            Icons.Draw(Batch, icon, x, y, scale, Fade(colour, PartOpacity * Behind * _elementOpacity));
        }
    }

    /// <summary>The theme's palette, shortened: most draws only need it.</summary>
    public HudPalette Palette => Theme.Palette;

    /// <summary>The clock, for the blink phases the contract names (40 % full, 1.5 s).</summary>
    public float Seconds => Reactive.Seconds;

    /// <summary>
    /// Design pixels converted to this frame's pixels, for the few marks drawn by hand (the
    /// miner's diamonds, the reload gauge, the frame chevrons) rather than fetched from the atlas.
    /// </summary>
    public float Px(float design) => design * DesignScale;

    /// <summary>
    /// Where <paramref name="element"/> sits this frame, in viewport pixels with Y rising: its
    /// theme anchor and offset (<see cref="HudTheme.Place"/>), moved by the editor layout's own offset
    /// when <see cref="Layout"/> is set. <c>null</c> for an element with no theme anchor entry, or one
    /// the layout hides while the editor is closed.
    /// </summary>
    public UiVec2? Place(HudElement element)
    {
        // The theme anchor comes first; an element with no anchor is not drawn even if the layout
        // carries an offset for it.
        if (Theme.Place(element, Width, Height, Scale) is not (var x, var y))
        {
            return null;
        }

        if (Layout is not { } layout)
        {
            // With no layout applied, the theme position is used as it stands.
            return new UiVec2(x, y);
        }

        var placement = layout.Layout.Resolve(element);

        // A hidden element is dropped here unless the editor is open.
        if (!placement.Visible && !layout.Editing)
        {
            return null;
        }

        // Offsets are stored in 1080p units and scaled to this surface; for example a Dx of 108 at
        // a height of 720 moves the element 72 pixels.
        var unit = HudLayoutOverrides.Unit(Height);
        return new UiVec2(x + (placement.Dx * unit), y + (placement.Dy * unit));
    }

    /// <summary>Fades a colour's own alpha by <paramref name="opacity"/>.</summary>
    public static Bgra32 Fade(Bgra32 colour, float opacity) =>
        colour.WithAlpha((byte)Math.Clamp(colour.A * Math.Clamp(opacity, 0f, 1f), 0f, 255f));
}
