/*
 * Choices of axis order used for mesh sphere sums.
 */
namespace FentaTec.Game.World;

public enum MeshSphereSums
{
    ZxyAlways,
    ZxyChildXyzSibling,
    XyzAlways
}
