/*
 * Fixed terminal colours, each built fresh as a Bgra32 on every property read, plus helpers that
 * derive colours from a float alpha. The float-alpha helpers clamp to 0..1 and round to a byte,
 * while Fade scales a colour's existing alpha and truncates.
 */
using GarnoVik.Core.Graphics;
namespace GarnoVik.UI.Widgets;
/// <summary>Terminal palette: ink black, acid green, translucent glass, and red alert colours.</summary>
public static class UiPalette
{
    public static Bgra32 Backdrop => Bgra32.FromRgb(8, 12, 7);
    public static Bgra32 Ink => Bgra32.FromRgb(9, 14, 8);
    public static Bgra32 Accent => Bgra32.FromRgb(78, 255, 120);
    public static Bgra32 AccentHover => Bgra32.FromRgb(125, 255, 155);
    public static Bgra32 AccentLight => Bgra32.FromRgb(165, 255, 185);
    public static Bgra32 TextBright => Bgra32.White;
    public static Bgra32 Text => Bgra32.FromRgb(216, 237, 210);
    public static Bgra32 TextLabel => Bgra32.FromRgb(191, 219, 184);
    public static Bgra32 TextBody => Bgra32.FromRgb(168, 199, 160);
    public static Bgra32 TextSecondary => Bgra32.FromRgb(141, 179, 133);
    public static Bgra32 TextTertiary => Bgra32.FromRgb(116, 153, 108);
    public static Bgra32 TextMuted => Bgra32.FromRgb(94, 130, 86);
    public static Bgra32 TextDim => Bgra32.FromRgb(74, 107, 67);
    public static Bgra32 TextDisabled => Bgra32.FromRgb(52, 79, 48);
    /// <summary>
    /// Same RGB as Accent.
    /// </summary>
    public static Bgra32 Success => Bgra32.FromRgb(78, 255, 120);
    public static Bgra32 Info => Bgra32.FromRgb(114, 194, 255);
    public static Bgra32 Warning => Bgra32.FromRgb(255, 182, 64);
    public static Bgra32 Danger => Bgra32.FromRgb(255, 77, 64);
    public static Bgra32 Destructive => Bgra32.FromRgb(255, 93, 80);
    public static Bgra32 DestructiveBorder => Bgra32.FromRgba(255, 77, 64, 128);
    public static Bgra32 DestructiveWash => Bgra32.FromRgba(255, 77, 64, 31);
    // Menu panels are denser than plain glass.
    public static Bgra32 Glass => Bgra32.FromRgba(8, 16, 8, 192);
    /// <summary>
    /// Opacity steps up from Glass at 192 to 210 here and 242 for menus.
    /// </summary>
    public static Bgra32 GlassDense => Bgra32.FromRgba(6, 12, 6, 210);
    public static Bgra32 GlassMenu => Bgra32.FromRgba(6, 12, 6, 242);
    /// <summary>
    /// This group reuses the Accent RGB at low alphas between 15 and 64.
    /// </summary>
    public static Bgra32 Hairline => Bgra32.FromRgba(78, 255, 120, 38);
    public static Bgra32 Rule => Bgra32.FromRgba(78, 255, 120, 46);
    public static Bgra32 HoverWash => Bgra32.FromRgba(78, 255, 120, 15);
    public static Bgra32 Track => Bgra32.FromRgba(78, 255, 120, 31);
    public static Bgra32 GhostBorder => Bgra32.FromRgba(78, 255, 120, 64);
    public static Bgra32 KeyBorder => Bgra32.FromRgba(78, 255, 120, 51);

    public static Bgra32 White(float alpha) => Bgra32.FromRgba(255, 255, 255, ToByte(alpha));
    public static Bgra32 AccentAt(float alpha) => Accent.WithAlpha(ToByte(alpha));
    /// <summary>
    /// Uses its own RGB, not Ink's.
    /// </summary>
    public static Bgra32 InkAt(float alpha) => Bgra32.FromRgba(6, 8, 9, ToByte(alpha));

    /// <summary>Scales the colour's own alpha by <paramref name="factor"/>, clamped to 0..1.</summary>
    public static Bgra32 Fade(Bgra32 color, float factor) => color.WithAlpha((byte)(color.A * Math.Clamp(factor, 0f, 1f)));
    /// <summary>
    /// Rounds to nearest even at midpoints, so 0.5 gives 127.5, which becomes 128, whereas Fade
    /// truncates, so alpha 200 at factor 0.5 gives 100.
    /// </summary>
    private static byte ToByte(float alpha) => (byte)MathF.Round(Math.Clamp(alpha, 0f, 1f) * 255f);
}
