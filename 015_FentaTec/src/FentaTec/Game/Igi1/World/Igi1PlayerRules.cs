namespace FentaTec.Game.Igi1.World;

public sealed class Igi1PlayerRules { }
