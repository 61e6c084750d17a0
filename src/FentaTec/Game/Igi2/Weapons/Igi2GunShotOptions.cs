/*
 * Bit flags for a single shot, so options can be combined.
 */
namespace FentaTec.Game.Igi2.Weapons;

using System;

[Flags]
public enum Igi2GunShotOptions
{
	None = 0,
	LimitRange = 1,
	IgnoreTerrain = 2,
	Drop = 4,
}
