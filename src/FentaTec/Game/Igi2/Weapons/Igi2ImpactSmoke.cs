/*
 * Parameters for one impact smoke effect: two positions, each with its own rise and spin.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.Weapons;

public readonly record struct Igi2ImpactSmoke(
    float Size,
    Vector3d First,
    Vector3d Second,
    float FirstRise,
    float SecondRise,
    float Intensity,
    float FirstSpin,
    float SecondSpin);
