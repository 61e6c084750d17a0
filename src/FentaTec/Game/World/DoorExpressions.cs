
namespace FentaTec.Game.World;

/// <summary>
/// Updates to a door's open state and lock flag.
/// </summary>
public static class DoorExpressions
{
    /// <summary>
    /// Opens a closed door when <paramref name="opens"/> holds; while it was open, counts the ticks
    /// and closes it when <paramref name="closes"/> holds, otherwise resets the count. Returns
    /// whether the open flag changed.
    /// </summary>
    public static bool Command(bool wasClosed, bool wasOpen, ref bool open, ref int ticksOpen,
        Func<bool>? opens, Func<bool>? closes)
    {
        // The return value compares against the flag as it was on entry.
        bool wasOpenPose = open;
        if (wasClosed && opens is not null && opens())
        {
            open = true;
        }
        // Follows the state passed in, not the one just set. A door opened in this call starts
        // counting on the next call.
        if (wasOpen)
        {
            ticksOpen++;
            // When both states are passed in, closing runs after opening and wins.
            if (closes is not null && closes())
            {
                open = false;
            }
        }
        else
        {
            ticksOpen = 0;
        }
        return open != wasOpenPose;
    }

    /// <summary>
    /// Sets the lock to the value's result when one is given; a pick always unlocks.
    /// </summary>
    public static void Lock(ref byte locked, bool picked, Func<double>? value)
    {
        if (value is not null)
        {
            // Truncates toward zero and keeps only the low byte; 257.9 gives 1.
            locked = (byte)(long)value();
        }
        // Runs after the value, so a pick overrides it.
        if (picked)
        {
            locked = 0;
        }
    }
}
