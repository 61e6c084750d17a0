/*
 * Picks a power-of-two cell size for a box from the highest bit in which any axis's min and max
 * differ, clamped to [8192, 2^30].
 */
using System.Numerics;

namespace FentaTec.Game.Igi1.World;

public static class WorldCell
{
    public const int MinimumSize = 8192;
    public const int MaximumSize = 1 << 30;

    public static int SizeOf(int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
    {
        uint changed = (uint)(maxX ^ minX | maxY ^ minY | maxZ ^ minZ);

        if (changed == 0)
            return MinimumSize;

        // For example, min 0 and max 20000 on one axis give highest bit 14, so the size is 16384.
        int bit = 31 - BitOperations.LeadingZeroCount(changed);
        long size = 1L << bit;

        if (size < MinimumSize)
            return MinimumSize;

        return size > MaximumSize ? MaximumSize : (int)size;
    }
}
