using FentaTec.Core.Graphics;

namespace FentaTec.UI.Widgets;

/// <summary>The chrome's color roles in one place, so a restyle edits this file instead of a
/// dozen widgets' hex literals. The role names stay the original palette's, the values are
/// FentaTec's own. Everything is <see cref="Bgra32"/> at opaque alpha unless the name or its
/// note says otherwise.
/// </summary>
public static class UiPalette
{
    /// <summary>#050607: the backdrop and the black card face.</summary>
    public static Bgra32 Backdrop => Bgra32.FromRgb(0x05, 0x06, 0x07);

    /// <summary>#0A0C0D: the standard card face.</summary>
    public static Bgra32 Ink => Bgra32.FromRgb(0x0A, 0x0C, 0x0D);

    /// <summary>#E8A33D: the originals’ amber. The switches, quotes, and accents read as gold; the
    /// single gold note: focus, the selected tab, accent switches and wedges.</summary>
    public static Bgra32 Accent => Bgra32.FromRgb(0xE8, 0xA3, 0x3D);

    /// <summary>Accent hover.</summary>
    public static Bgra32 AccentHover => Bgra32.FromRgb(0xF4, 0xB6, 0x56);

    /// <summary>Accent's bright rim fire.</summary>
    public static Bgra32 AccentLight => Bgra32.FromRgb(0xF4, 0xC1, 0x73);

    /// <summary>#FFFFFF: headings and focused labels.</summary>
    public static Bgra32 TextBright => Bgra32.White;

    /// <summary>#E8E6E1: values and card labels.</summary>
    public static Bgra32 Text => Bgra32.FromRgb(0xE8, 0xE6, 0xE1);

    /// <summary>#DDDBD6: row captions.</summary>
    public static Bgra32 TextLabel => Bgra32.FromRgb(0xDD, 0xDB, 0xD6);

    /// <summary>#CFCDC8: briefing paragraphs.</summary>
    public static Bgra32 TextBody => Bgra32.FromRgb(0xCF, 0xCD, 0xC8);

    /// <summary>#B5B4AF: longform briefing paragraphs.</summary>
    public static Bgra32 TextSecondary => Bgra32.FromRgb(0xB5, 0xB4, 0xAF);

    /// <summary>#A9A8A3: hint captions and footer legends.</summary>
    public static Bgra32 TextTertiary => Bgra32.FromRgb(0xA9, 0xA8, 0xA3);

    /// <summary>#8C8E90: the muted ledger gray, small print over glass.</summary>
    public static Bgra32 TextMuted => Bgra32.FromRgb(0x8C, 0x8E, 0x90);

    /// <summary>#6E7073: meta captions, unfocused tab labels, chevron heads.</summary>
    public static Bgra32 TextDim => Bgra32.FromRgb(0x6E, 0x70, 0x73);

    /// <summary>#5A5C5F: disabled copy.</summary>
    public static Bgra32 TextDisabled => Bgra32.FromRgb(0x5A, 0x5C, 0x5F);

    /// <summary>#7FD49A: success notices.</summary>
    public static Bgra32 Success => Bgra32.FromRgb(0x7F, 0xD4, 0x9A);

    /// <summary>#8FB8FF: informational notices.</summary>
    public static Bgra32 Info => Bgra32.FromRgb(0x8F, 0xB8, 0xFF);

    /// <summary>#F4D29A: attention notices.</summary>
    public static Bgra32 Warning => Bgra32.FromRgb(0xF4, 0xD2, 0x9A);

    /// <summary>#FF7A66: danger notices (the original’s red).</summary>
    public static Bgra32 Danger => Bgra32.FromRgb(0xFF, 0x7A, 0x66);

    /// <summary>#E08A78: an irreversible action, still in this theme. The destructive picker card
    /// keeps its red; the dialog's confirm button is copper, so its message band and the band's
    /// text are too.</summary>
    public static Bgra32 Destructive => Bgra32.FromRgb(0xE0, 0x8A, 0x78);

    /// <summary>The destructive theme's border, entrance and handles: 50% copper.</summary>
    public static Bgra32 DestructiveBorder => Bgra32.FromRgba(0xD6, 0x5C, 0x48, 0x80);

    /// <summary>The destructive theme's focus fill and backer wash: 12% copper.</summary>
    public static Bgra32 DestructiveWash => Bgra32.FromRgba(0xD6, 0x5C, 0x48, 0x1F);

    /// <summary>The row face: ink at 66%, the classic translucent card.</summary>
    public static Bgra32 Glass => Bgra32.FromRgba(0x0A, 0x0C, 0x0D, 0xA8);

    /// <summary>A denser ink glass for lists that read as one surface.</summary>
    public static Bgra32 GlassDense => Bgra32.FromRgba(0x0A, 0x0C, 0x0D, 0xB8);

    /// <summary>A menu's near-solid ink face, so background text ends at its edge.</summary>
    public static Bgra32 GlassMenu => Bgra32.FromRgba(0x0A, 0x0C, 0x0D, 0xF0);

    /// <summary>The universal hairline: 8% white, card borders and divider lines.</summary>
    public static Bgra32 Hairline => White(0.08f);

    /// <summary>A divider rule: 7% white.</summary>
    public static Bgra32 Rule => White(0.07f);

    /// <summary>Control fills: 4% white.</summary>
    public static Bgra32 HoverWash => White(0.04f);

    /// <summary>Switch tracks and deep fills: 12% white.</summary>
    public static Bgra32 Track => White(0.12f);

    /// <summary>Stronger edges: 20% white.</summary>
    public static Bgra32 GhostBorder => White(0.2f);

    /// <summary>The keycap edge: 18% white.</summary>
    public static Bgra32 KeyBorder => White(0.18f);

    /// <summary>A white at the given 0..1 alpha.</summary>
    public static Bgra32 White(float alpha) => Bgra32.FromRgba(0xFF, 0xFF, 0xFF, ToByte(alpha));

    /// <summary>The accent at the given 0..1 alpha (accent washes and borders).</summary>
    public static Bgra32 AccentAt(float alpha) => Accent.WithAlpha(ToByte(alpha));

    /// <summary>The ink at the given 0..1 alpha (legibility veils behind surface text).</summary>
    public static Bgra32 InkAt(float alpha) => Bgra32.FromRgba(0x06, 0x08, 0x09, ToByte(alpha));

    /// <summary>A color at a 0..1 opacity factor.</summary>
    public static Bgra32 Fade(Bgra32 color, float factor) => color.WithAlpha((byte)(color.A * Math.Clamp(factor, 0f, 1f)));

    /// <summary>
    /// Alpha is clamped to 0..1 and then rounded, so values out of range saturate instead of
    /// wrapping. For example 0.08 * 255 = 20.4 gives 20, and 0.66 gives 168. Fade differs in two
    /// ways: it multiplies the colour's own alpha and truncates, so Glass (168) faded by 0.5 gives
    /// 84.
    /// </summary>
    private static byte ToByte(float alpha) => (byte)MathF.Round(Math.Clamp(alpha, 0f, 1f) * 255f);
}
