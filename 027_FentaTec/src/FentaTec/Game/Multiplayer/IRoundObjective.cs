namespace FentaTec.Game.Multiplayer;

public interface IRoundObjective { }
