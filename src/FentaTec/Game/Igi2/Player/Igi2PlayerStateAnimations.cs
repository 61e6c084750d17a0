using FentaTec.Formats.Animation;
using FentaTec.Game.Igi2.Animation;

namespace FentaTec.Game.Igi2.Player;

/// <summary>The clip indices of the player's idle and moving states.</summary>
/// <remarks>
/// <para>
/// <c>humanplayer.qpc</c> exports no animation variable — the qvm never sets a
/// state's animation index. The engine's own tables map them
/// (<c>cguy.cc:60-132</c>).
/// </para>
/// </remarks>
public static class Igi2PlayerStateAnimations
{
    /// <summary>
    /// idlestates.igm.txt, in <see cref="Igi2HumanPlayerState"/> order then
    /// moveanimationstates.igm.txt.
    /// </summary>
    public static IReadOnlyList<int> Table { get; } =
    [
        60, 1, 61, 5, 9, 8, 10, 12, 11, 7, 6, 13, 17, 16, 18, 20, 19, 15, 14, 229,
        230, 231, 232, 100, 119, 101, 102, 106, 105, 107, 109, 108, 104, 103, 100, 193, 52, 0,
        0, 0, 0, 21, 0, 0, 0, 136, 137, 138, 139, 140, 141, 142, 0, 100, 143, 215,
        0, 0, 170, 215, 215, 176, 173, 167, 164, 215, 215, 215, 117, 54, 55, 57, 56, 58,
        21, 120, 121, 122, 123, 124, 128, 126, 187, 78, 79, 80, 81, 233, 234, 60, 235, 236,
        215, 216, 217, 218, 219, 220, 209, 210, 199, 200, 201, 202, 203, 204, 228, 237, 0
    ];
}
