using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>The visual and sound side of a detonation.</summary>
public interface IIgi2ExplosionEffects
{
    /// <summary>Leaves a burn mark on the ground.</summary>
    void BurnMark(WorldIntersection ground, float radius);

    /// <summary>Plays a sound.</summary>
    void Sound(string sound, Vector3d position);

    /// <summary>Reports a detonation to the AI event list.</summary>
    void AiEvent(int aiEvent, int flags, Vector3d position, float range, int team = 1);
}
