namespace FentaTec.Game.Multiplayer.Modes;

public sealed record CombatHud();
