namespace FentaTec.Game.World;

public interface IAiDoor { }
