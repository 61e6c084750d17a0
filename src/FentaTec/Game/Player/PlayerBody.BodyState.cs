/*
 * Gives two fixed player-body numbers and the read-only feet, eyes and posture state a body
 * exposes.
 */
using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;

namespace FentaTec.Game.Player;

public static class HumanPlayerBody
{
    public const int Skeleton = 0;
    public const int StandAnimation = 2;
}

public interface IHumanBodyState
{
    Vector3d Feet { get; }

    Vector3d Eyes { get; }

    bool IsKeepingLow { get; }

    bool IsActive { get; }
}
