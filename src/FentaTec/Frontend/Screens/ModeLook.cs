using FentaTec.Core.Graphics;
using FentaTec.UI.Widgets;

namespace FentaTec.Frontend.Screens;

/// <summary>
/// Short tags and colours for game modes. Coop is green, free-for-all red, team deathmatch
/// blue, elimination purple, and the objective modes use the accent colour.
/// </summary>
internal static class ModeLook
{
    /// <summary>
    /// An empty mode shows a dash; matching is case-sensitive, so "COOP" falls through to the
    /// default.
    /// </summary>
    public static string Code(string mode) => mode switch
    {
        "coop" => "CO-OP",
        "tdm" => "TDM",
        "ffa" => "FFA",
        "elim" => "ELIM",
        "sd" => "S&D",
        "objective" => "OBJ",
        "" => "—",

        // Unknown modes show at most their first five letters, in upper case.
        _ => mode.Length > 5 ? mode[..5].ToUpperInvariant() : mode.ToUpperInvariant(),
    };

    /// <summary>
    /// Any mode without its own colour, including the empty one, uses the muted text colour.
    /// </summary>
    public static Bgra32 Colour(string mode) => mode switch
    {
        "coop" => UiPalette.Success,
        "tdm" => Bgra32.FromRgb(118, 176, 240),
        "ffa" => UiPalette.Danger,
        "elim" => Bgra32.FromRgb(186, 150, 240),
        "sd" or "objective" => UiPalette.Accent,
        _ => UiPalette.TextMuted,
    };
}
