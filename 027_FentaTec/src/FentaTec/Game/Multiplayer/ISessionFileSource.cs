namespace FentaTec.Game.Multiplayer;

public interface ISessionFileSource { }
