using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

/// <summary>A force on a rigid body and the point it acts at, gathered until the body next integrates.</summary>
public readonly record struct PointForce(Vector3f Force, Vector3f Position);
