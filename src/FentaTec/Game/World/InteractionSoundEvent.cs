using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>The sound a solid actor made when a hit or read reported collision (see <see
/// cref="WorldScene.InteractionSoundEmitted"/>): what the player's action sounded like, where, and through
/// which of the actor's authored solids. <paramref name="Sound"/> is the bank name to play; the position,
/// orientation and half-extents place it as an in-world emitter.</summary>
/// <param name="Task">The gob that was hit or read.</param>
/// <param name="What">Which interaction test ran (hit or read).</param>
/// <param name="Sound">The retail bank name to play.</param>
/// <param name="Position">The actor's origin in metres.</param>
/// <param name="Orientation">The actor's orientation (parent local to model space).</param>
/// <param name="HalfExtentsMetres">The collided solid's half-diagonal in metres.</param>
public readonly record struct InteractionSoundEvent(
    GameTask Task,
    InteractionSound What,
    string Sound,
    Vector3d Position,
    Matrix3f Orientation,
    Vector3d HalfExtentsMetres);
