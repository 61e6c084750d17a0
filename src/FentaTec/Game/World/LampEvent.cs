namespace FentaTec.Game.World;

/// <summary>
/// A <see cref="LampSound"/> for the lamp at <see cref="Index"/>.
/// </summary>
public readonly record struct LampEvent(int Index, LampSound Sound);
