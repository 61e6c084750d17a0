/*
 * Immutable pairing of a world position with a rotation matrix.
 */
using GarnoVik.Core.Numerics;
namespace GarnoVik.Game.Player;
public readonly record struct BoneAttachment(Vector3d Position, Matrix3f Rotation);
