/*
 * Gives a weapon what it needs from its holder: tick count, random source, team, player and zoom
 * state, and the fire frame to shoot from. It also takes callbacks for muzzle flash, visibility
 * and shot counting.
 */
namespace FentaTec.Game.Igi2.Weapons;

using global::FentaTec.Core.Numerics;
using global::FentaTec.Game.Igi2.Humans;

public interface IIgi2WeaponOwner
{
	int Ticks { get; }

	Igi2HumanView ZoomView { get; }

	IgiRandom Random { get; }

	bool IsPlayer { get; }

	int GrenadeHeldTime { get; }

	Vector3f AccumulatedSpeed { get; }

	int Team { get; }

	bool IsZoomMode { get; }

	bool HasFireFrame { get; }

	Igi2FireFrame GetFireFrame(bool addInaccuracy);

	int WeaponObjectCount();

	void Flash(Vector3f flash);

	void IgnoreLightOnVisibility(int ticks);

	void CountShots(int shots);
}
