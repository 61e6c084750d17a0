namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// One client's bill for a mode's shared state: their <paramref name="Share" /> of the damage
/// they took since the last tick, on the object the mode builds its risk out of.
/// </summary>
public readonly record struct ModeRisk(int Slot, float Share);
