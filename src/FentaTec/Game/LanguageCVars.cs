using FentaTec.Core.Configuration;

namespace FentaTec.Game;

// Which language the game's text and voices speak.
[CVarContainer]
public static class LanguageCVars
{
    /// <summary>
    /// The folder name comes from this enum's member names, so renaming a member changes the folder
    /// it reads.
    /// </summary>
    public static readonly EnumCVar<GameLanguage> Language = CVar.Choice(
        "language",
        GameLanguage.English,
        CVarOptions.Archive,
        "The language of the games' text: english, german, french, italian, spanish or usa.");

    // The chosen language's name in lower case, as its folder is named.
    public static string Directory => Language.Value.ToString().ToLowerInvariant();
}
