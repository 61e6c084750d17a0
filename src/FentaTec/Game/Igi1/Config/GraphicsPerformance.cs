using System.Collections.Generic;

using System.Numerics;

namespace FentaTec.Game.Igi1.Config;

//   The graphics-performance level flags as the original writes them: the options slider
// stores a level's flags verbatim, and the inverse finds the level a stored value stands for.
// Seven levels.

public static class GraphicsPerformance
{
    //   Per level: the meta.qvm flags the slider stores in the profile.
    public static IReadOnlyList<int> LevelFlags { get; } =
        [414, 430, 13, 96, 77, 65, 0];

    public static int LevelCount => LevelFlags.Count;

    /// <summary>
    /// A level outside 0..LevelCount-1 gives flags 0, the same as the last level.
    /// </summary>
    public static int FlagsForLevel(int level) =>
        level >= 0 && level < LevelFlags.Count ? LevelFlags[level] : 0;

    /// <summary>The level whose flags the stored value counts closest to — the slider's setting
    /// on a profile read back: the level with the fewest differing bits.</summary>
    public static int LevelForFlags(int flags)
    {
        var best = 0;
        // 31 is only a starting bound; any 32-bit difference count up to 30 beats it, and ties
        // keep the lower level.
        var bestDistance = 31;
        for (var level = 0; level < LevelFlags.Count; level++)
        {
            // XOR leaves the bits that differ and PopCount counts them; e.g. 430 against 414
            // differs in one bit (16), so 430 maps to level 1 exactly and 431 still to level 1.
            var distance = BitOperations.PopCount((uint)(flags ^ LevelFlags[level]));
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = level;
            }
        }
        return best;
    }
}
