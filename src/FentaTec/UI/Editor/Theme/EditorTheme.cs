using FentaTec.Core.Graphics;
using FentaTec.UI.Widgets;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;

namespace FentaTec.UI.Editor.Theme;

/// <summary>
/// The editor's resolved theme, after the project's pattern: a fixed set of semantic colours a UI sets wholesale
/// when the active preset changes, font handles the host owns and the engine merely uses, and the dp-proportioned
/// metrics every chrome element reads. Nothing here paints; it answers what colour a surface should be.
/// The <see cref="Ui"/> kit theme the toolkit widgets draw through is rebuilt from these same
/// tokens on load and whenever the colours change, so the dialogs follow the same theme as the chrome.
/// </summary>
public sealed class EditorTheme
{
    /// <summary>
    /// Backing field for Scale, always inside 0.5 to 4 because the setter clamps it.
    /// </summary>
    private float _scale = 1F;

    /// <summary>
    /// A null surfaces argument means plain vector chrome. The scale passes through the Scale
    /// setter, so an out-of-range value is clamped rather than rejected.
    /// </summary>
    public EditorTheme(IEditorFonts fonts, UiSurfaces? surfaces = null, float scale = 1F)
    {
        // Checked first because the kit theme below is built from the fonts straight away.
        ArgumentNullException.ThrowIfNull(fonts);
        Fonts = fonts;
        Surfaces = surfaces;
        Scale = scale;
        // The kit fonts are fixed at 13 px and are not rescaled when Scale changes later, unlike
        // the Font properties below, which are computed on every read.
        Ui = new UiTheme(
            fonts.Font(EditorFontFace.Interface, 13F),
            fonts.Font(EditorFontFace.InterfaceStrong, 13F),
            fonts.Font(EditorFontFace.Mono, 13F),
            null,
            null);
        // Runs last, once Ui exists, because ApplyShared writes into Ui. Every theme therefore
        // starts dark until ApplyLight is called.
        ApplyDark();
    }

    /// <summary>The host's font source; the engine never loads a face it was not asked for.</summary>
    public IEditorFonts Fonts { get; }

    /// <summary>The host's custom control surfaces, or <see langword="null"/> for plain vectors.</summary>
    public UiSurfaces? Surfaces { get; }

    /// <summary>
    /// The devicePixelRatio every metric is scaled by: the logical size times this is the physical size to draw.
    /// A desktop host leaves it at <c>1</c>; the web host sets it from <c>window.devicePixelRatio</c>.
    /// </summary>
    public float Scale
    {
        get => _scale;
        // Clamping keeps Px and Hairline within range. For example, a ratio of 6 is drawn as 4,
        // and 0.25 as 0.5.
        set => _scale = Math.Clamp(value, 0.5F, 4F);
    }

    /// <summary>The toolkit kit theme the widgets draw through, rebuilt to the same tokens as the chrome.</summary>
    public UiTheme Ui { get; }

    /// <summary>Whether a light preset is active. Stored bitmaps the editor recolours key off this.</summary>
    public bool IsLight { get; private set; }

    // ── Metrics (logical, scaled by dp) ──────────────────────────────────────────────────────────────

    /// <summary>The typographic unit everything else is a multiple of.</summary>
    public float TextSize => Px(13F);

    /// <summary>The small text size the menu bar, status bar, and column headers draw at.</summary>
    public float SmallTextSize => Px(11F);

    /// <summary>The height of one outliner, lister, and list row.</summary>
    public float RowHeight => Px(24F);

    /// <summary>The height of a button, buff, and single-line field.</summary>
    public float ControlHeight => Px(24F);

    /// <summary>The height of the workspace tab bar.</summary>
    public float TabHeight => Px(30F);

    /// <summary>The height of the menu bar.</summary>
    public float MenuBarHeight => Px(26F);

    /// <summary>The height of the toolbar.</summary>
    public float ToolbarHeight => Px(32F);

    /// <summary>The height of a status-bar item.</summary>
    public float StatusBarHeight => Px(22F);

    /// <summary>The base spacing unit; gaps and insets are multiples of it.</summary>
    public float Unit => Px(4F);

    /// <summary>The inner padding of panels, popups, and cards.</summary>
    public float Padding => Px(8F);

    /// <summary>The horizontal indentation one nesting level of a tree adds.</summary>
    public float Indent => Px(16F);

    /// <summary>The side of an in-list icon.</summary>
    public float IconSize => Px(16F);

    /// <summary>The radius of a panel's squared corners.</summary>
    public float Radius => Px(4F);

    /// <summary>The thickness of splitter bars and divider lines.</summary>
    public float SplitterSize => Px(4F);

    /// <summary>The logical size of one device pixel; every 1px border and rule is drawn at this thickness.</summary>
    public float Hairline => Math.Max(1F, MathF.Floor(Scale));

    // ── Colours (BGRA32, straight alpha) ─────────────────────────────────────────────────────────────

    public Bgra32 Background { get; private set; }      // the window behind every panel
    public Bgra32 Panel { get; private set; }           // a panel's fill
    public Bgra32 Chrome { get; private set; }          // the menu bar, status bar, and tab bar fill
    public Bgra32 Popup { get; private set; }           // a popup's own fill
    public Bgra32 Input { get; private set; }           // an editable field's fill, recessed below its panel
    public Bgra32 Button { get; private set; }          // a button's resting fill
    public Bgra32 Hover { get; private set; }           // the hover overlay
    public Bgra32 Pressed { get; private set; }         // the pressed overlay
    public Bgra32 Selection { get; private set; }       // the selected row's fill
    public Bgra32 SelectionInactive { get; private set; }
    public Bgra32 Border { get; private set; }          // a panel and control border
    public Bgra32 BorderStrong { get; private set; }    // an emphasised border
    public Bgra32 Accent { get; private set; }
    public Bgra32 OnAccent { get; private set; }        // the colour of text on an accent fill
    public Bgra32 Text { get; private set; }
    public Bgra32 TextMuted { get; private set; }
    public Bgra32 TextDisabled { get; private set; }
    public Bgra32 Icon { get; private set; }
    public Bgra32 Info { get; private set; }
    public Bgra32 Success { get; private set; }
    public Bgra32 Warning { get; private set; }
    public Bgra32 Error { get; private set; }

    /// <summary>The viewport's X, Y, and Z axis colours; not preset-dependent, drawn on both themes.</summary>
    public Bgra32 AxisX { get; private set; }
    public Bgra32 AxisY { get; private set; }
    public Bgra32 AxisZ { get; private set; }

    public Bgra32 Shadow { get; private set; }
    public Bgra32 SyntaxKeyword { get; private set; }
    public Bgra32 SyntaxFunction { get; private set; }
    public Bgra32 SyntaxString { get; private set; }
    public Bgra32 SyntaxNumber { get; private set; }
    public Bgra32 SyntaxComment { get; private set; }
    public Bgra32 SyntaxConstant { get; private set; }

    // ── Font handles at the current scale ────────────────────────────────────────────────────────────

    /// <summary>The regular interface face at the editor's text size, for shaping.</summary>
    public UiFont Font => Fonts.Font(EditorFontFace.Interface, TextSize);

    /// <summary>The strong interface face at the editor's text size.</summary>
    public UiFont StrongFont => Fonts.Font(EditorFontFace.InterfaceStrong, TextSize);

    /// <summary>The compact face the menu bar, status bar, and column headers use.</summary>
    public UiFont SmallFont => Fonts.Font(EditorFontFace.Interface, SmallTextSize);

    /// <summary>The monospaced face the code editor draws its text in.</summary>
    public UiFont MonoFont => Fonts.Font(EditorFontFace.Mono, TextSize);

    /// <summary>Scales a logical metric by the pixel ratio, for the rare value the named metrics miss.</summary>
    public float Px(float value) => MathF.Round(value * Scale);

    /// <summary>The colour a viewport axis is drawn in: <c>0</c> X, <c>1</c> Y, anything else Z.</summary>
    public Bgra32 AxisColor(int axis) => axis switch { 0 => AxisX, 1 => AxisY, _ => AxisZ };

    /// <summary>Sets the dark preset's colours and rebuilds the kit theme from them.</summary>
    public void ApplyDark()
    {
        // IsLight must be set before ApplyShared, which picks its shadow and syntax colours from
        // it.
        IsLight = false;
        Background = Rgb(0x181818);
        Panel = Rgb(0x2a2a2a);
        Chrome = Rgb(0x202020);
        Popup = Rgb(0x343434);
        Input = Rgb(0x1c1c1c);
        Button = Rgb(0x383838);
        // Dark hover and press states are translucent white over the fill underneath, so one value
        // serves every surface.
        Hover = UiPalette.White(0.06F);
        Pressed = UiPalette.White(0.10F);
        Selection = UiPalette.AccentAt(0.28F);
        SelectionInactive = Rgb(0x3e3e3e);
        Border = Rgb(0x3e3e3e);
        BorderStrong = Rgb(0x484848);
        Accent = UiPalette.Accent;
        OnAccent = UiPalette.Ink;
        Text = Rgb(0xffffff);
        TextMuted = Rgb(0x9e9e9e);
        TextDisabled = Rgb(0x666666);
        Icon = Rgb(0xc8c8c8);
        ApplyShared();
    }

    /// <summary>Sets the light preset's colours and rebuilds the kit theme from them.</summary>
    public void ApplyLight()
    {
        // Set before ApplyShared, which reads it to pick the light shadow and syntax colours.
        IsLight = true;
        Background = Rgb(0xbdbdbd);
        Panel = Rgb(0xededed);
        Chrome = Rgb(0xe0e0e0);
        Popup = Rgb(0xffffff);
        Input = Rgb(0xffffff);
        Button = Rgb(0xd6d6d6);
        // 0.055 × 255 = 14.025, and the byte cast truncates this to alpha 14, about 5.5%.
        Hover = Bgra32.FromRgba(0, 0, 0, (byte)(0.055F * 255));
        // Light hover, press and inactive selection are translucent black, the mirror of the dark
        // preset's white overlays.
        Pressed = Bgra32.FromRgba(0, 0, 0, 26);
        Selection = UiPalette.AccentAt(0.35F);
        SelectionInactive = Bgra32.FromRgba(0, 0, 0, 22);
        Border = Rgb(0xc2c2c2);
        BorderStrong = Rgb(0xa0a0a0);
        // The light preset uses its own accent rather than the palette's, and puts white text on
        // it.
        Accent = Bgra32.FromRgb(196, 124, 20);
        OnAccent = Bgra32.White;
        Text = Rgb(0x1e1e1e);
        TextMuted = Rgb(0x5e5e5e);
        TextDisabled = Rgb(0x9e9e9e);
        Icon = Rgb(0x4a4a4a);
        ApplyShared();
    }

    /// <summary>
    /// Sets the colours that both presets share or choose from IsLight, then copies the tokens into
    /// the kit theme. Both Apply methods must call it last, or the kit theme keeps the previous
    /// preset.
    /// </summary>
    private void ApplyShared()
    {
        Info = UiPalette.Info;
        Success = UiPalette.Success;
        Warning = UiPalette.Warning;
        Error = UiPalette.Danger;
        AxisX = Bgra32.FromRgb(232, 84, 84);
        AxisY = Bgra32.FromRgb(118, 196, 72);
        AxisZ = Bgra32.FromRgb(70, 140, 240);
        // The dark preset uses a heavier shadow, alpha 140 against 60 for light, so it still shows
        // against dark panels.
        Shadow = Bgra32.FromRgba(0, 0, 0, IsLight ? (byte)60 : (byte)140);
        SyntaxKeyword = IsLight ? Bgra32.FromRgb(160, 40, 140) : Bgra32.FromRgb(210, 150, 255);
        SyntaxFunction = IsLight ? Bgra32.FromRgb(30, 90, 170) : Bgra32.FromRgb(125, 185, 255);
        SyntaxString = IsLight ? Bgra32.FromRgb(30, 120, 60) : Bgra32.FromRgb(150, 215, 140);
        SyntaxNumber = IsLight ? Bgra32.FromRgb(170, 90, 10) : Bgra32.FromRgb(245, 190, 110);
        SyntaxComment = IsLight ? Bgra32.FromRgb(120, 128, 138) : Bgra32.FromRgb(110, 118, 128);
        SyntaxConstant = IsLight ? Bgra32.FromRgb(20, 130, 140) : Bgra32.FromRgb(110, 210, 200);

        // Only these kit tokens follow the editor. Ui.Track reuses Border, and SurfaceRaised
        // reuses Popup, so kit popups match the editor's.
        Ui.Text = Text;
        Ui.TextMuted = TextMuted;
        Ui.TextDisabled = TextDisabled;
        Ui.Accent = Accent;
        Ui.Border = Border;
        Ui.Track = Border;
        Ui.Selection = Selection;
        Ui.SurfaceRaised = Popup;
    }

    /// <summary>
    /// Splits 0xRRGGBB into bytes by shifting and truncating. For example, 0x2a2a2a gives 42, 42,
    /// 42. Any bits above the lowest 24 are dropped, and alpha is always opaque.
    /// </summary>
    private static Bgra32 Rgb(uint rgb) => Bgra32.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
