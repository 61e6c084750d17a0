namespace FentaTec.Game.Physics;

public sealed class ConvexHull { }
