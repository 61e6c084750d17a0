using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>
/// Where a dropped gun is and how it moves, one tick at a time (<see cref="DroppedGunPhysics.Advance"/>);
/// a resting gun no longer moves.
/// </summary>
public readonly record struct DroppedGunState(Vector3d Position, Matrix3f Orientation, Vector3d Velocity, bool IsResting);
