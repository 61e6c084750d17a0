namespace FentaTec.Game.Ai;

public interface ISecurityCameraMark { }
