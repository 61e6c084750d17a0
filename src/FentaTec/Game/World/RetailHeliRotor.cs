namespace FentaTec.Game.World;

/// <summary>Per-helicopter rotor animation state.</summary>
public readonly record struct RetailHeliRotor(bool Main, bool Tail);
