/*
 * Exposes an explosion scene as read-only lists of fire balls and fragment groups.
 */
namespace FentaTec.Game.World;

public interface IExplosionScene
{
    IReadOnlyList<ExplosionFireBall> FireBalls { get; }
    IReadOnlyList<ExplosionFragments> FragmentGroups { get; }
}
