/*
 * Bundles one terrain point's relative height, normal, material byte, tile number and light.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi2.World;
public readonly record struct Igi2TerrainSample(
    float RelativeZ,
    Vector3f Normal,
    byte Material,
    int Tile,
    float Light
    );
