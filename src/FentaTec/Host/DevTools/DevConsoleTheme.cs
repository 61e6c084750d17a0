using System;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Presentation.Text;
using FentaTec.UI.Text;
using FentaTec.UI.Widgets;

namespace FentaTec.Host.DevTools;

/// <summary>Nested sizes for the console: real glyph metrics, scaled as one unit.</summary>
public sealed class DevConsoleTheme
{
    /// <summary>Retained compatibility knob. The flat editorial chrome uses ruled 1px joints, no bevels.</summary>
    public static float CornerRadius => 0f;

    /// <summary>The derived unit: all internal sizing flows from the body size and the display scale.</summary>
    public float Unit { get; set; } = 4f;

    /// <summary>The body text size in logical pixels: the primary readability control.</summary>
    public float BodySize { get; set; } = 14f;

    /// <summary>Command token color.</summary>
    public Bgra32 SyntaxCommand { get; set; } = UiPalette.Info;

    /// <summary>Known variable token color; distinct from unknown optimistic input.</summary>
    public Bgra32 SyntaxVariable { get; set; } = UiPalette.Success;

    /// <summary>Alias token color: workstation guidance, not a stock palette bucket.</summary>
    public Bgra32 SyntaxAlias { get; set; } = Bgra32.FromRgb(210, 168, 255);

    /// <summary>Numeric token color; amber remains reserved for active affordances.</summary>
    public Bgra32 SyntaxNumber { get; set; } = UiPalette.AccentLight;

    /// <summary>String literal token color for quoted console expressions.</summary>
    public Bgra32 SyntaxString { get; set; } = Bgra32.FromRgb(165, 214, 255);

    /// <summary>Ghost suggestion color: completion continuation and unknown identifiers.</summary>
    public Bgra32 SyntaxGhost { get; set; } = UiPalette.TextDisabled;

    /// <summary>Builds the metric-derived theme from a body font family.</summary>
    /// <param name="fonts">The size-addressable family backing every console text.</param>
    public DevConsoleTheme(SizedFontSet fonts,
        ConsolePalette palette = ConsolePalette.Dark)
    {
        // Every derived size reads through Fonts on each access, so a null family would fail late
        // on first layout rather than here.
        ArgumentNullException.ThrowIfNull(fonts);
        Fonts = fonts;
        Palette = palette;
        // The shared widget theme is built at a fixed 14px. The console's own metrics come from
        // BodySize through Fonts, so these faces do not track Resize.
        Ui = new UiTheme(
            heading: fonts.At(14f),
            body: fonts.At(14f),
            bodyStrong: fonts.At(14f));
        // The palette is applied after Ui exists, because Apply writes straight into its color
        // slots.
        Apply(palette);
    }

    /// <summary>The scalable family every console text renders from.</summary>
    public SizedFontSet Fonts { get; }

    /// <summary>The shared FentaTec widget theme. Console chrome extends, not forks, this contract.</summary>
    public UiTheme Ui { get; }

    /// <summary>Color-only palette variant; geometry and layout remain unchanged.</summary>
    public ConsolePalette Palette { get; }

    /// <summary>The panel gutter: the window frame inset from its edges.</summary>
    public float Gutter => Unit * 3f;

    /// <summary>The inter-row gap inside a panel: marks sit one gap off their row.</summary>
    public float Gap => Unit * 2f;

    /// <summary>The annotation size: type-label tags, ghost text, state meta.</summary>
    public float SmallSize => MathF.Max(9f, MathF.Round(BodySize * 0.82f));

    /// <summary>The stamp size: the hovered signature's bottom-left watermark.</summary>
    public float TitleSize => MathF.Max(10f, MathF.Round(BodySize * 0.9f));

    /// <summary>Log and prompt text height: a 1.45 leading over the em height, rounded.</summary>
    public float LineHeight => MathF.Round(BodyFont.LineHeight(BodySize) * 1.45f);

    /// <summary>One panel row's height: a 1.35 leading over the em height, rounded.</summary>
    public float RowHeight => MathF.Round(BodyFont.LineHeight(BodySize) * 1.35f);

    /// <summary>Window title bar height: a specimen-label band sized to the body metrics.</summary>
    public float TitleBarHeight => MathF.Round(BodyFont.LineHeight(BodySize) + Unit * 4f);

    /// <summary>Widget control strip height: buttons, chips, fields, tabs, module header.</summary>
    public float ControlHeight => MathF.Round(BodyFont.LineHeight(BodySize) + Unit * 3f);

    /// <summary>The body face at the live body size: log, prompt, glyph column, fields.</summary>
    public UiFont BodyFont => Fonts.At(BodySize);

    /// <summary>The small face at the live annotation size: tags, ghost text, state meta.</summary>
    public UiFont SmallFont => Fonts.At(SmallSize);

    /// <summary>The face at the live stamp size: the hovered signature's bottom-left watermark.</summary>
    public UiFont TitleFont => Fonts.At(TitleSize);

    /// <summary>Monospaced advance width at the body size: the column and caret grid.</summary>
    public float Cell => BodyFont.MeasureWidth("0".AsSpan(), BodySize);

    /// <summary>The color for a console record severity.</summary>
    public Bgra32 ColorFor(ConsoleSeverity severity) => severity switch
    {
        ConsoleSeverity.Echo => Ui.Accent,
        ConsoleSeverity.Notice => Ui.Info,
        ConsoleSeverity.Warning => Ui.Warning,
        ConsoleSeverity.Error => Ui.Danger,
        _ => Ui.Text
    };

    /// <summary>The color for one ranked candidate kind; unknown input is explicitly optimistic.</summary>
    public Bgra32 ColorFor(ConsoleSuggestionKind kind) => kind switch
    {
        ConsoleSuggestionKind.Command => SyntaxCommand,
        ConsoleSuggestionKind.Variable => SyntaxVariable,
        ConsoleSuggestionKind.Alias => SyntaxAlias,
        ConsoleSuggestionKind.Value => SyntaxNumber,
        _ => Ui.TextMuted
    };

    /// <summary>Resizes every derived knob at once from the two live CVars.</summary>
    public void Resize(float bodySize, float scale)
    {
        // Body size is rounded to whole pixels and clamped to 9..40, so a CVar of 0 or 100 still
        // yields readable, bounded metrics. For example, 13.6 becomes 14.
        BodySize = MathF.Round(Math.Clamp(bodySize, 9f, 40f));
        // The unit tracks scale at 4px per 1.0 and never drops below 2. At scale 1.5 the unit is
        // 6, the gutter 18 and the gap 12.
        Unit = MathF.Max(2f, MathF.Round(4f * scale));
    }

    /// <summary>Flat neutral instruments plus one saturated accent; palette changes color only.</summary>
    private void Apply(ConsolePalette palette)
    {
        // Only the neutral surfaces and text differ per palette. Amber also recolors the syntax
        // tokens, while Dim and Dark keep the defaults set by the property initializers.
        switch (palette)
        {
            case ConsolePalette.Dim:
                Ui.Panel = Bgra32.FromRgb(28, 33, 40);
                Ui.Surface = Bgra32.FromRgb(35, 41, 49);
                Ui.SurfaceRaised = Bgra32.FromRgb(44, 51, 60);
                Ui.Border = Bgra32.FromRgb(60, 68, 78);
                Ui.Text = Bgra32.FromRgb(228, 234, 240);
                Ui.TextMuted = Bgra32.FromRgb(150, 161, 172);
                Ui.TextDisabled = Bgra32.FromRgb(101, 111, 121);
                break;
            case ConsolePalette.Amber:
                Ui.Panel = Bgra32.FromRgb(14, 11, 6);
                Ui.Surface = Bgra32.FromRgb(23, 18, 9);
                Ui.SurfaceRaised = Bgra32.FromRgb(32, 25, 13);
                Ui.Border = Bgra32.FromRgb(64, 50, 25);
                Ui.Text = Bgra32.FromRgb(255, 208, 128);
                Ui.TextMuted = Bgra32.FromRgb(184, 148, 88);
                Ui.TextDisabled = Bgra32.FromRgb(118, 94, 54);
                SyntaxCommand = Bgra32.FromRgb(255, 226, 160);
                SyntaxVariable = Bgra32.FromRgb(226, 190, 120);
                SyntaxAlias = Bgra32.FromRgb(255, 180, 110);
                SyntaxNumber = Bgra32.FromRgb(255, 196, 120);
                SyntaxGhost = Bgra32.FromRgb(112, 89, 48);
                break;
            default:
                Ui.Panel = UiPalette.Ink;
                Ui.Surface = Bgra32.FromRgb(19, 21, 23);
                Ui.SurfaceRaised = Bgra32.FromRgb(27, 29, 31);
                Ui.Border = Bgra32.FromRgb(42, 44, 46);
                Ui.Text = UiPalette.Text;
                Ui.TextMuted = UiPalette.TextMuted;
                Ui.TextDisabled = UiPalette.TextDisabled;
                break;
        }
        // The accent and status colors are written for every palette after the switch, so a
        // palette branch can never override them.
        Ui.Accent = UiPalette.Accent;
        Ui.AccentHover = UiPalette.AccentHover;
        Ui.Selection = UiPalette.AccentAt(0.32f);
        Ui.FocusFill = UiPalette.AccentAt(0.1f);
        Ui.Info = UiPalette.Info;
        Ui.Success = UiPalette.Success;
        // Warning shares the accent color instead of a separate warning hue.
        Ui.Warning = UiPalette.Accent;
        Ui.Danger = UiPalette.Danger;
        Ui.Shadow = Bgra32.FromRgba(0, 0, 0, 160);
    }
}
