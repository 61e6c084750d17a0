using FentaTec.Core.Numerics;

namespace FentaTec.Game.Ai;

/// <summary>
///   <para>What a guard can spot of a character or object: its kind, the three points sight is tested against, its team and whether it is alive and active.</para>
/// </summary>
public readonly record struct AiDetectionInfo(AiDetectableKind Kind, Vector3d Head, Vector3d Middle, Vector3d Feet, int Team, bool IsAlive, bool IsActive)
{
    /// <summary>
    ///   <para>Detection info whose head, middle and feet all lie at one point.</para>
    /// </summary>
    public static AiDetectionInfo OnePoint(AiDetectableKind kind, Vector3d point, int team, bool isAlive, bool isActive) =>
        new(kind, point, point, point, team, isAlive, isActive);

    /// <summary>
    ///   <para>The point at an index: 0 for the head, 1 for the middle and any other for the feet.</para>
    /// </summary>
    public Vector3d Point(int index) => index switch
    {
        0 => Head,
        1 => Middle,
        _ => Feet,
    };
}
