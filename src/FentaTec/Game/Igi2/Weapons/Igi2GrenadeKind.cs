/*
 * Integer codes that tell normal, flashbang and smoke grenades apart.
 */
namespace FentaTec.Game.Igi2.Weapons;

public static class Igi2GrenadeKind
{
	public const int Normal = 0;

	public const int Flashbang = 1;

	public const int Smoke = 2;
}
