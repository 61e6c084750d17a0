namespace FentaTec.Game.Igi1.Player;

public sealed class Igi1PlayerSenses { }
