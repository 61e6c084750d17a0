/*
 * Three axis orderings for a mesh plane sum.
 */
namespace FentaTec.Game.World;

public enum MeshPlaneSum
{
    YXZ,
    ZYX,
    XZY
}
