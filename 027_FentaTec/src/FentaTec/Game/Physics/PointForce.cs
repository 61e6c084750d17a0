namespace FentaTec.Game.Physics;

public readonly record struct PointForce();
