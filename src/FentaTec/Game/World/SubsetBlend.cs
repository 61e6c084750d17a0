/*
 * Blend modes for a mesh subset, from opaque to additive.
 */
namespace FentaTec.Game.World;

public enum SubsetBlend
{
    Opaque,
    AlphaTested,
    Translucent,
    Additive
}
