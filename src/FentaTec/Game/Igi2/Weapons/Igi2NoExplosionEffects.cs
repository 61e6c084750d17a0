using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// An <see cref="IIgi2ExplosionEffects"/> that does nothing: no burn marks, no sounds and no AI
/// events.
/// </summary>
public sealed class Igi2NoExplosionEffects : IIgi2ExplosionEffects
{
    /// <inheritdoc/>
    public void BurnMark(WorldIntersection ground, float radius)
    {
    }

    /// <inheritdoc/>
    public void Sound(string sound, Vector3d position)
    {
    }

    /// <inheritdoc/>
    public void AiEvent(int aiEvent, int flags, Vector3d position, float range, int team = 1)
    {
    }
}
