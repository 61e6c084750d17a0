namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>One HUD hint pair: a verb and its action label.</summary>
public sealed record ModeHint(string Verb, string Action, bool Keyed = true);
