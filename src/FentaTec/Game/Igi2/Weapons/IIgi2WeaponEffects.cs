using FentaTec.Core.Numerics;
using FentaTec.Game.Physics;

namespace FentaTec.Game.Igi2.Weapons;

// Concrete scene/particle rendering can implement these facets one at a time.
public interface IIgi2NewSoundEffect
{
    /// <summary>
    /// Returns whether the sound was started.
    /// </summary>
    bool NewSound(string sound, Vector3d position);
}

/// <summary>
/// Receives every visual, audio and AI side effect a gun shot produces.
/// </summary>
public interface IIgi2GunShotEffects
{
    void SendAiEvent(in Igi2WeaponAiEvent aiEvent);
    void Tracer(in Igi2Tracer tracer);
    void Fragments(in Igi2ImpactFragments fragments);
    void WaterSplash(in Igi2WaterSplash splash);
    void BulletHole(in Igi2BulletHoleMark hole);
    void Smoke(in Igi2ImpactSmoke smoke);
}
