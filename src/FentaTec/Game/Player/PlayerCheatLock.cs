/*
 * Counts outstanding holds that suspend cheats; PlayerCheatOptions.Current treats cheats as off
 * while any hold remains.
 */
using System.Threading;

namespace FentaTec.Game.Player;

public static class PlayerCheatLock
{
    private static int _holds;

    public static bool IsHeld => Volatile.Read(ref _holds) > 0;
    public static void Hold() => Interlocked.Increment(ref _holds);

    public static void Release()
    {
        // A Release without a matching Hold would push the count below zero, so it is put back to
        // 0.
        if (Interlocked.Decrement(ref _holds) < 0)
            Interlocked.Exchange(ref _holds, 0);
    }
}
