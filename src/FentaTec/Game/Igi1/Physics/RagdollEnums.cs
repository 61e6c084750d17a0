/*
 * Enumerations for ragdoll joint kinds and the axis a bone shape lies along.
 */
namespace FentaTec.Game.Igi1.Physics;

public enum RagdollJointKind
{
    Ball = 0,
    Hinge = 1,
}

public enum RagdollShapeAxis
{
    AlongBone = 0,
    Across = 1,
    Upright = 2,
}
