namespace FentaTec.Game.Physics;

public readonly record struct DroppedGunState();
