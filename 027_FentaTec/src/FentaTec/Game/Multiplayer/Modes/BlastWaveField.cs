namespace FentaTec.Game.Multiplayer.Modes;

public sealed class BlastWaveField { }
