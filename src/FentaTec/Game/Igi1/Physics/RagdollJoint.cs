using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Physics;

/// <summary>
/// One constrained joint of the rig.
/// </summary>
/// <param name="Parent">The index of the parent limb.</param>
/// <param name="Child">The index of the child limb.</param>
/// <param name="ParentAnchor">Where the joint sits on the parent, as an offset from the parent's
/// own pivot.</param>
/// <param name="ChildAnchor">Where the joint sits on the child, as an offset from the child's own
/// pivot.</param>
/// <param name="SwingAxis">The natural direction of the child's own long axis, in the parent's
/// frame.</param>
/// <param name="SwingLimit">The half-angle of the swing cone, in radians.</param>
/// <param name="TwistLow">The lower limit of the twist, in radians.</param>
/// <param name="TwistHigh">The upper limit of the twist, in radians.</param>
/// <param name="Kind">Which of the following fields exist for this joint.</param>
/// <param name="TwistAxis">The axis the twist is measured about.</param>
/// <param name="BendAxis">Ball only: the axis the bend is measured about.</param>
/// <param name="BendLow">Ball only: the lower limit of the bend, in radians.</param>
/// <param name="BendHigh">Ball only: the upper limit of the bend, in radians.</param>
/// <param name="Tone">Ball only: the joint's tone.</param>
/// <param name="Coupled">The index of the joint this one is coupled to; <c>-1</c> when it has
/// none.</param>
/// <param name="FlexStraight">Hinge only: the hinge's limit when straight.</param>
public readonly record struct RagdollJoint(
    int Parent,
    int Child,
    Vector3f ParentAnchor,
    Vector3f ChildAnchor,
    Vector3f SwingAxis,
    float SwingLimit,
    float TwistLow,
    float TwistHigh,
    RagdollJointKind Kind = RagdollJointKind.Ball,
    Vector3f TwistAxis = default,
    Vector3f BendAxis = default,
    float BendLow = 0,
    float BendHigh = 0,
    float Tone = 1,
    int Coupled = -1,
    float FlexStraight = 0,
    float FlexBent = 0,
    float SwingSide = 0,
    float Slump = 0);
