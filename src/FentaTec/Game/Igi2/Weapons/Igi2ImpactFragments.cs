using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// The fragments a shot knocks off a surface: where, how many, the model they are drawn with, the
/// shot's direction of travel and the spin they fly off with.
/// </summary>
public readonly record struct Igi2ImpactFragments(
    Vector3d Position,
    int Fragments,
    string Model,
    Vector3f Direction,
    (float X, float Y, float Z) Spin);
