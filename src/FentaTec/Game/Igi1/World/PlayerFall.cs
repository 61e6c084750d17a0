/*
 * A player death's fall, passed to IPlayerSenses.Died: clip, feet, facing, bone, travel, category,
 * velocity.
 */
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;

namespace FentaTec.Game.Igi1.World;

public readonly record struct PlayerFall(int Clip, Vector3d Feet, float ThrowFacing, int Bone, Vector3d Travel, WeaponCategory Category, Vector3d Velocity);
