namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>The held-down work a player does at a mode's objective.</summary>
public enum ModeWorkKind
{
    Planting,
    Defusing,
}
