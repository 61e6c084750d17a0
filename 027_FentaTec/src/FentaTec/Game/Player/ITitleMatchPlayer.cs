namespace FentaTec.Game.Player;

public interface ITitleMatchPlayer { }
