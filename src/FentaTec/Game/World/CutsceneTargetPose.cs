using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

/// <summary>A s3 model's final position and orientation for a cutscene replay.</summary>
public readonly record struct CutsceneTargetPose(Vector3d Position, Matrix3f Orientation);
