using System;

namespace FentaTec.Game.Ai;

/// <summary>
/// The guard selector's stage names.
/// </summary>
public static class AiDifficultyNames
{
    public static readonly string[] All = ["Easy", "Normal", "Hard"];

    /// <summary>
    /// Out-of-range enum values fall back to the middle name, while the int overload clamps to the
    /// nearest end.
    /// </summary>
    public static string Of(AiDifficulty difficulty) =>
        (int)difficulty < 0 || (int)difficulty >= All.Length ? All[1] : All[(int)difficulty];

    /// <summary>
    /// The name of <paramref name="index"/>, clamped to the three the selector has.
    /// </summary>
    public static string Of(int index) => All[Math.Clamp(index, 0, All.Length - 1)];
}
