using FentaTec.Core.Graphics;
using FentaTec.UI.Text;

namespace FentaTec.UI.Widgets;

/// <summary>
/// The register's single vocabulary: the dark-glass chrome every widget draws with, one theme
/// shared by every surface.
/// </summary>
public sealed class UiTheme
{
    /// <summary>Creates a theme over the shared body font; the other roles fall back to it.</summary>
    public UiTheme(UiFont body, UiFont? heading = null, UiFont? mono = null, UiFont? display = null,
        UiFont? bodyStrong = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Only the body font is required. Every other role falls back to it, so a theme built with
        // a single font renders all text in that face.
        Body = body;
        BodyStrong = bodyStrong ?? body;
        Heading = heading ?? body;
        Mono = mono ?? body;
        // Display falls back to Heading, not Body, so Heading must be assigned first. A theme
        // given only a heading font uses it for display titles too.
        Display = display ?? Heading;
    }

    /// <summary>Body and label text.</summary>
    public UiFont Body { get; }

    /// <summary>Small-caption text: bars, captions, settings.</summary>
    public UiFont BodyStrong { get; }

    /// <summary>Heading and label text: switch words.</summary>
    public UiFont Heading { get; }

    /// <summary>Large title text.</summary>
    public UiFont Display { get; }

    /// <summary>Monospace code-like text.</summary>
    public UiFont Mono { get; }

    /// <summary>Body size in pixels at reference dpi. Default 17.</summary>
    public float BodyTextSize { get; set; } = 17f;

    /// <summary>Page heading size in pixels at reference dpi. Default 44.</summary>
    public float HeadingTextSize { get; set; } = 44f;

    /// <summary>Row-caption size in pixels at reference dpi. Default 18.</summary>
    public float LabelTextSize { get; set; } = 18f;

    /// <summary>Caption size in pixels at reference dpi. Default 11.</summary>
    public float CaptionTextSize { get; set; } = 11f;

    /// <summary>Label tracking in em. Default 0.16.</summary>
    public float LabelTracking { get; set; } = 0.16f;

    /// <summary>Caption tracking in em. Default 0.28.</summary>
    public float CaptionTracking { get; set; } = 0.28f;

    /// <summary>One control row's height as measured. Default 46.</summary>
    public float RowHeight { get; set; } = 46f;

    /// <summary>The caption and control column inset from the row's sides. Default 10.</summary>
    public float RowInset { get; set; } = 10f;

    /// <summary>Blur radius behind glass surfaces. Default 18.</summary>
    public float GlassBlur { get; set; } = 18f;

    /// <summary>Body and longform paragraph text. Default #E8E6E1.</summary>
    public Bgra32 Text { get; set; } = UiPalette.Text;

    /// <summary>Headings and focused row captions. Default white.</summary>
    public Bgra32 TextBright { get; set; } = UiPalette.TextBright;

    /// <summary>Row captions at rest. Default #DDDBD6.</summary>
    public Bgra32 TextLabel { get; set; } = UiPalette.TextLabel;

    /// <summary>Row-cap and muted values. Default #B5B4AF.</summary>
    public Bgra32 TextSecondary { get; set; } = UiPalette.TextSecondary;

    /// <summary>Captions (the muted ledger gray). Default #8C8E90.</summary>
    public Bgra32 TextMuted { get; set; } = UiPalette.TextMuted;

    /// <summary>Meta text and chevron head color. Default #6E7073.</summary>
    public Bgra32 TextDim { get; set; } = UiPalette.TextDim;

    /// <summary>Disabled row text. Default #5A5C5F.</summary>
    public Bgra32 TextDisabled { get; set; } = UiPalette.TextDisabled;

    /// <summary>The single accent: focus, accent switch fill, wedges. Default #E8A33D.</summary>
    public Bgra32 Accent { get; set; } = UiPalette.Accent;

    /// <summary>Accent hover. Default #F4B656.</summary>
    public Bgra32 AccentHover { get; set; } = UiPalette.AccentHover;

    /// <summary>Text laid on accent fills: the ink reads on gold. Default #0A0C0D.</summary>
    public Bgra32 OnAccent { get; set; } = UiPalette.Ink;

    /// <summary>The card face: the glass register’s fill. Overlays default to this, so a terminal
    /// raised over any surface composites over one registered ground.</summary>
    public Bgra32 Panel { get; set; } = UiPalette.Glass;

    /// <summary>Row focus wash. Default #FFFFFF @ 0.04.</summary>
    public Bgra32 FocusFill { get; set; } = UiPalette.HoverWash;

    /// <summary>Element border: the 8% white hairline. Default #FFFFFF @ 0.08.</summary>
    public Bgra32 Border { get; set; } = UiPalette.Hairline;

    /// <summary>Switch tracks, selection fills, settled panel edges. Default #FFFFFF @ 0.12.</summary>
    public Bgra32 Track { get; set; } = UiPalette.Track;

    /// <summary>Card drop shadow color. Default black at ~0.6.</summary>
    public Bgra32 Shadow { get; set; } = Bgra32.FromRgba(0, 0, 0, 150);

    /// <summary>A resting button face: faint white. Default #FFFFFF @ 0.04.</summary>
    public Bgra32 Surface { get; set; } = UiPalette.White(0.04f);

    /// <summary>A menu's near-solid glass. Default ink at 94%.</summary>
    public Bgra32 SurfaceRaised { get; set; } = UiPalette.GlassMenu;

    /// <summary>Single-choice selection wash. Default accent @ 0.10.</summary>
    public Bgra32 Selection { get; set; } = UiPalette.AccentAt(0.1f);

    /// <summary>Informational notices. Default #8FB8FF.</summary>
    public Bgra32 Info { get; set; } = UiPalette.Info;

    /// <summary>Success notices. Default #7FD49A.</summary>
    public Bgra32 Success { get; set; } = UiPalette.Success;

    /// <summary>Attention notices. Default #F4D29A.</summary>
    public Bgra32 Warning { get; set; } = UiPalette.Warning;

    /// <summary>Danger notices. Default #FF7A66 (the original’s red slot).</summary>
    public Bgra32 Danger { get; set; } = UiPalette.Danger;

    /// <summary>An irreversible action, card or confirm button: the original’s #E08A78. The destructive picker card keeps its red; this copper is what the confirm dialog brings, with its message band and the band's text.</summary>
    public Bgra32 Destructive { get; set; } = UiPalette.Destructive;

    /// <summary>The destructive theme's border, picker entrance and picker handles: #D65C48 at 50%.</summary>
    public Bgra32 DestructiveBorder { get; set; } = UiPalette.DestructiveBorder;

    /// <summary>Whether the register is the quiet large scale: sentence-case captions in the strong
    /// body face, a focus ring around the row, and the pill switch. A theme trait, like the hint
    /// mode, so every menu, row, and control sizes as one. Default false.
    /// </summary>
    public bool Large { get; set; }

    /// <summary>When rows present their hint under the caption.</summary>
    public UiRowHints RowHints { get; set; }

    /// <summary>Whether every row carries the quiet bottom hairline. Default false.</summary>
    public bool RowDividers { get; set; }
}
