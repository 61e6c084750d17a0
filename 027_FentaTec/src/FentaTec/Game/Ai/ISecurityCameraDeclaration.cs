namespace FentaTec.Game.Ai;

public interface ISecurityCameraDeclaration { }
