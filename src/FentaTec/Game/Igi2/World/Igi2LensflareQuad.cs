using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;

/// <summary>
/// One draw request for the original LENSFLARE sprite quad.
/// </summary>
/// <param name="Sprite">The lens0N sprite between 0 and 9.</param>
/// <param name="X0">First corner X.</param>
/// <param name="Y0">First corner Y.</param>
/// <param name="X1">Second corner X.</param>
/// <param name="Y1">Second corner Y.</param>
/// <param name="Colour">The post-intensity colour.</param>
public readonly record struct Igi2LensflareQuad(
    int Sprite,
    float X0,
    float Y0,
    float X1,
    float Y1,
    Vector3f Colour
);
