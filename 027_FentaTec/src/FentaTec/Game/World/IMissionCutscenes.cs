namespace FentaTec.Game.World;

public interface IMissionCutscenes { }
