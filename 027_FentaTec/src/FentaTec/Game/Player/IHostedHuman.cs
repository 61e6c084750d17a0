namespace FentaTec.Game.Player;

public interface IHostedHuman { }
