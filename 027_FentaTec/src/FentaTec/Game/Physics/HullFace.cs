namespace FentaTec.Game.Physics;

public struct HullFace { }
