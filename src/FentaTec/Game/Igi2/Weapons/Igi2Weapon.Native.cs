/*
 * Chooses between linear and exponential falloff curves for explosions.
 */
namespace FentaTec.Game.Igi2.Weapons;

public enum Igi2ExplosionFalloff
{
	Linear,
	Exponential
}
