/*
 * Null-object implementation of the gun shot effects: every effect call does nothing and NewSound
 * always returns false, so shot code can run without rendering or sound.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

public sealed class Igi2NoGunShotEffects : IIgi2GunShotEffects
{
    public bool NewSound(string sound, Vector3d position)
    {
        return false;
    }

    public void SendAiEvent(in Igi2WeaponAiEvent aiEvent)
    {
    }

    public void Tracer(in Igi2Tracer tracer)
    {
    }

    public void Fragments(in Igi2ImpactFragments fragments)
    {
    }

    public void WaterSplash(in Igi2WaterSplash splash)
    {
    }

    public void BulletHole(in Igi2BulletHoleMark hole)
    {
    }

    public void Smoke(in Igi2ImpactSmoke smoke)
    {
    }
}
