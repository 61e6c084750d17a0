namespace FentaTec.Game.Igi2.Weapons;

using System;
using global::FentaTec.Core.Numerics;
using global::FentaTec.Formats.World;
using global::FentaTec.Game.Igi2.Collision;

/// <summary>
/// World services a mine needs to collide, load models, explode and notify.
/// </summary>
public interface IIgi2MineWorld
{
	Igi2CollisionWorld Collision { get; }

	Func<string, MefModel> Models { get; }

	Igi2ExplosionWorld Explosions { get; }

	Igi2NotifyList Notified { get; }

	void PlaySoundAt(string sound, Vector3d position);

	/// <summary>Places a newly laid mine in the level, where it runs until it is removed.</summary>
	void Lay(Igi2Mine mine);

	/// <summary>Takes a mine out of the level once it has gone off or been deleted.</summary>
	void Remove(Igi2Mine mine);
}
