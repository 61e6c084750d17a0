using GarnoVik.Core.Configuration;

namespace GarnoVik.Game;

/// <summary>
/// Which language the game's text comes out in, where it has one.
/// </summary>
[CVarContainer]
public static class LanguageCVars
{
    /// <summary>
    /// The language the game's text is read in.
    /// </summary>
    public static readonly EnumCVar<GameLanguage> Language = CVar.Choice(
        "language",
        GameLanguage.English,
        description:
        "The language of the games' text: english, german, french, italian, spanish or usa.");

    /// <summary>
    /// The subdirectory a language's text lies in: the language's name in lower case.
    /// </summary>
    public static string Directory => Language.Value.ToString().ToLowerInvariant();
}
