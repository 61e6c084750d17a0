using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// One snapshotted state of the presented player body: its animation, feet, facing and
/// whether it is on a ladder.
/// </summary>
public readonly record struct PlayerBodyClip(int Animation, Vector3d Feet, float Facing, bool Ladder);
