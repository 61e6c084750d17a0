namespace FentaTec.Game.Hosting;

public interface IMissionProgress { }
