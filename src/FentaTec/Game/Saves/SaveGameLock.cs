/*
 * Keeps a thread-safe count of nested holds, where IsHeld stays true until every Hold is released,
 * and extra releases reset the count to zero.
 */
namespace FentaTec.Game.Saves;

public static class SaveGameLock
{
    private static int _holds;

    public static bool IsHeld => Volatile.Read(ref _holds) > 0;

    public static void Hold() => Interlocked.Increment(ref _holds);

    public static void Release(){if(Interlocked.Decrement(ref _holds)<0)Interlocked.Exchange(ref _holds,0);}
}
