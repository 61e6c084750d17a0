using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>A bone's position and rotation.</summary>
public readonly record struct BoneAttachment(Vector3d Position, Matrix3f Rotation);
