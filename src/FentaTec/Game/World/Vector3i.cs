namespace FentaTec.Game.World;

/// <summary>Three 32-bit integers.</summary>
public readonly record struct Vector3i(int X, int Y, int Z);
