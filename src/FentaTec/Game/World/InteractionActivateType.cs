/*
 * Interaction activation kinds with explicit values; 1 and 8 are unassigned, so a cast from a
 * stored number can yield an unnamed value.
 */
namespace FentaTec.Game.World;

public enum InteractionActivateType
{
    None = 0,
    Switch = 2,
    Door = 3,
    Cabinet = 4,
    Terminal = 5,
    StationaryGun = 6,
    MountedGunTransition = 7,
    Wire = 9,
    Ladder = 10,
    Fence = 11,
    Generic = 12,
    PlaceExplosive = 13
}
