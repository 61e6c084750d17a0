/*
 * States a weapon can report, from ready through firing to exploded in hand.
 */
namespace FentaTec.Game.Igi2.Weapons;

public enum Igi2WeaponStatus
{
	Ready,
	Fire,
	Locked,
	Delay,
	Empty,
	Waiting,
	ExplodedInHand
}
