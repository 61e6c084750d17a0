namespace FentaTec.Game.Igi1.Ai;

public interface IGuardBehaviour { }
