/*
 * Mutable settings object shared by widgets, holding text sizes, tracking, row height, colours and
 * fonts. Colours default to UiPalette values and can be reassigned at any time. Fonts are fixed in
 * the constructor, and missing ones fall back to other fonts.
 */
using GarnoVik.UI.Text;
using GarnoVik.Core.Graphics;
namespace GarnoVik.UI.Widgets;

/// <summary>Shared widget theme: fonts, text sizes and colours.</summary>
public sealed class UiTheme
{
    /// <summary>
    /// Sizes are layout units that widgets convert with LayoutContext.Px.
    /// </summary>
    public float BodyTextSize { get; set; } = 17;
    public float HeadingTextSize { get; set; } = 44;
    public float LabelTextSize { get; set; } = 18;
    public float CaptionTextSize { get; set; } = 11;
    /// <summary>Additional advance, as a fraction of the em, after every section-label and verb character.</summary>
    public float LabelTracking { get; set; } = .16f;
    public float CaptionTracking { get; set; } = .28f;
    /// <summary>Minimum height of a standard row.</summary>
    public float RowHeight { get; set; } = 46;
    public Bgra32 Text { get; set; } = UiPalette.Text;
    public Bgra32 TextBright { get; set; } = UiPalette.TextBright;
    public Bgra32 TextLabel { get; set; } = UiPalette.TextLabel;
    public Bgra32 TextSecondary { get; set; } = UiPalette.TextSecondary;
    public Bgra32 TextMuted { get; set; } = UiPalette.TextMuted;
    public Bgra32 TextDim { get; set; } = UiPalette.TextDim;
    public Bgra32 TextDisabled { get; set; } = UiPalette.TextDisabled;
    public Bgra32 Accent { get; set; } = UiPalette.Accent;
    public Bgra32 AccentHover { get; set; } = UiPalette.AccentHover;
    /// <summary>
    /// Text drawn over an accent fill, such as the toggle's ON word when switched on.
    /// </summary>
    public Bgra32 OnAccent { get; set; } = UiPalette.Ink;
    public Bgra32 Panel { get; set; } = UiPalette.Glass;
    /// <summary>
    /// DrawFrame fades this by the row's highlight and appear values.
    /// </summary>
    public Bgra32 FocusFill { get; set; } = UiPalette.HoverWash;
    public Bgra32 Border { get; set; } = UiPalette.Hairline;
    public Bgra32 Track { get; set; } = UiPalette.Track;
    public Bgra32 Shadow { get; set; } = Bgra32.FromRgba(0, 0, 0, 150);
    public Bgra32 Surface { get; set; } = UiPalette.White(0.04f);
    public Bgra32 SurfaceRaised { get; set; } = UiPalette.GlassMenu;
    /// <summary>
    /// Accent at 10% alpha.
    /// </summary>
    public Bgra32 Selection { get; set; } = UiPalette.AccentAt(0.1f);
    public Bgra32 Info { get; set; } = UiPalette.Info;
    public Bgra32 Success { get; set; } = UiPalette.Success;
    public Bgra32 Warning { get; set; } = UiPalette.Warning;
    public Bgra32 Danger { get; set; } = UiPalette.Danger;
    public Bgra32 Destructive { get; set; } = UiPalette.Destructive;
    public Bgra32 DestructiveBorder { get; set; } = UiPalette.DestructiveBorder;
    public float GlassBlur { get; set; } = 18;

    public UiTheme(UiFont body, UiFont? heading = null, UiFont? mono = null, UiFont? display = null)
    {
        // Display falls back to Heading, not Body, so passing only body makes all four fonts the
        // same; passing body and heading gives Display the heading font.
        ArgumentNullException.ThrowIfNull(body); Body = body; Heading = heading ?? body; Mono = mono ?? body; Display = display ?? Heading;
    }

    public UiFont Body { get; }
    public UiFont Heading { get; }
    public UiFont Display { get; }
    public UiFont Mono { get; }
    /// <summary>
    /// Always taken from the body font.
    /// </summary>
    public Drawing.IUiImageFactory ImageFactory => Body.ImageFactory;
    /// <summary>When set, each row draws a faint bottom divider.</summary>
    public bool RowDividers { get; set; }
}
