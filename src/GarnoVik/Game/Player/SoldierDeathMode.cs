/*
 * Three death modes numbered 0 to 2, with Untouched as the default.
 */
namespace GarnoVik.Game.Player;

public enum SoldierDeathMode
{
    Untouched = 0,
    Thrown = 1,
    Crumple = 2
}
