/*
 * Whether a game title is available or unavailable.
 */
namespace FentaTec.Core.Titles;

public enum GameAvailability
{
    Available,
    Unavailable,
}
