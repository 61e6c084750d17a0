namespace FentaTec.Game.World;

public interface IBakedLight { }
