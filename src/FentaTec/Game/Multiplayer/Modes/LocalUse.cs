namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// What one of your own clients reports each tick while it holds the local (steal/pickup)
/// objective — `Held` is that they're holding it, `Seconds` is how long it has been held so
/// far.
/// </summary>
public readonly record struct LocalUse(bool Held, double Seconds);
