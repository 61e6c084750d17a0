namespace FentaTec.Game.World;

public interface IMissionGameplay { }
