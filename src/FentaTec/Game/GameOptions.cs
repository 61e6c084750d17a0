/*
 * Numbers the game languages and gameplay profiles; English and Custom are the zero defaults.
 */
namespace FentaTec.Game;

public enum GameLanguage
{
    English = 0,
    German = 1,
    French = 2,
    Italian = 3,
    Spanish = 4,
    Usa = 5
}

public enum GameplayProfile
{
    Custom = 0,
    Vanilla = 1,
    Enhanced = 2
}
