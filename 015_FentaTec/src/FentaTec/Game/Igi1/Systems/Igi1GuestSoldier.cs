namespace FentaTec.Game.Igi1.Systems;

public sealed class Igi1GuestSoldier { }
