namespace FentaTec.Game.World;

public interface ICollisionWorld { }
