/*
 * Receives the sound, AI, tracer, impact and smoke side effects of a gun shot. Structured effects
 * come by readonly reference, and only the sound call returns a result.
 */
namespace FentaTec.Game.Igi2.Weapons;

using FentaTec.Core.Numerics;

public interface IIgi2GunShotEffects
{
	bool NewSound(string sound, Vector3d position);

	void SendAiEvent(in Igi2WeaponAiEvent aiEvent);

	void Tracer(in Igi2Tracer tracer);

	void Fragments(in Igi2ImpactFragments fragments);

	void WaterSplash(in Igi2WaterSplash splash);

	void BulletHole(in Igi2BulletHoleMark hole);

	void Smoke(in Igi2ImpactSmoke smoke);
}
