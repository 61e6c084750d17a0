/*
 * Six signed axis directions for a mesh card.
 */
namespace FentaTec.Game.World;

public enum MeshCardAxis
{
    PositiveX,
    NegativeX,
    PositiveY,
    NegativeY,
    PositiveZ,
    NegativeZ
}
