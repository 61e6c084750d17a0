namespace FentaTec.Game.Player;

/// <summary>
/// What the body is asked for this tick.
/// </summary>
public readonly record struct HumanBodyInput(
    PlayerInputFrame Frame,
    bool AnimationDone,
    bool OnGround = true,
    bool Flinch = false,
    bool Dead = false,
    bool MovingForward = false,
    bool Running = false,
    int HitZone = -1,
    bool TenseRun = false,
    bool Forward = false)
{
    /// <summary>
    /// True when the given slot of the input frame holds a nonzero value.
    /// </summary>
    public bool IsSet(int slot) => Frame[slot] != 0;

    /// <summary>
    /// True when the body moves forward or any of the action slots 2 through 9 is set.
    /// </summary>
    public bool AsksForAction
    {
        get
        {
            // A body moving forward counts as asking for action even when no slot is set, so the
            // slot loop is skipped.
            if (MovingForward)
                return true;
            const int FirstActionSlot = 2;
            const int LastActionSlot = 9;

            // Slots 0 and 1 are not action slots and never make this true on their own.
            for (int slot = FirstActionSlot; slot <= LastActionSlot; slot++)
                if (IsSet(slot))
                    return true;

            return false;
        }
    }
}
