/*
 * Numbers the body parts a hit can reach, with None at -1 meaning no part.
 */
namespace FentaTec.Game.Igi2.Humans;

/// <summary>What part of the body a hit reached.</summary>
public enum Igi2DamagePart
{
    None = -1,
    /// <summary>
    /// Right limb parts 0 to 5 run from foot to upper arm, and the left side repeats that order at
    /// 6 to 11.
    /// </summary>
    RightFoot = 0,
    RightLowerLeg = 1,
    RightUpperLeg = 2,
    RightHand = 3,
    RightLowerArm = 4,
    RightUpperArm = 5,
    LeftFoot = 6,
    LeftLowerLeg = 7,
    LeftUpperLeg = 8,
    LeftHand = 9,
    LeftLowerArm = 10,
    LeftUpperArm = 11,
    UpperBody = 12,
    Chest = 13,
    Back = 14,
    Groin = 15,
    Head = 16,
}
