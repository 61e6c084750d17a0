/*
 * Names the human camera's modes, and holds two upper-body bone indices and a look limit in
 * radians.
 */
namespace GarnoVik.Game.Igi1.Player;

using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;

public enum HumanCameraMode
{
    None = 0,
    FirstPerson = 1,
    Developer = 2,
    Interaction = 3,
    Scripted = 4,
    Death = 5,
}

public static class HumanUpperBody
{
    public const int Bone = 1;
    public const int NeckBone = 4;
    /// <summary>
    /// 0.95993114 radians is about 55 degrees.
    /// </summary>
    public const float LookLimitRadians = 0.95993114f;
}
