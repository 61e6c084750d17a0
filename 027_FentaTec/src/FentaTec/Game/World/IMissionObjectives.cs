namespace FentaTec.Game.World;

public interface IMissionObjectives { }
