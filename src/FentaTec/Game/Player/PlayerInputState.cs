/*
 * Keeps the last two accepted frames so callers can tell held slots from ones that just changed.
 * Each Accept shifts Current into Previous, and while IsFrozen is set, frames are refused and both
 * are left as they were.
 */
namespace FentaTec.Game.Player;

public sealed class PlayerInputState
{
    public PlayerInputFrame Current { get; private set; }
    public PlayerInputFrame Previous { get; private set; }

    public bool IsFrozen { get; set; }

    public bool Accept(PlayerInputFrame frame)
    {
        if (IsFrozen) return false;

        Previous = Current;
        Current = frame;

        return true;
    }

    public bool IsSet(PlayerInputSlot slot) => Current.IsSet(slot);

    /// <summary>
    /// True only on the first accepted frame in which the slot becomes nonzero. After Reset both
    /// frames are blank, so a slot held in the next frame reads as a rising edge.
    /// </summary>
    public bool IsRisingEdge(PlayerInputSlot slot) => Current.IsSet(slot) && !Previous.IsSet(slot);

    public bool IsFallingEdge(PlayerInputSlot slot) => !Current.IsSet(slot) && Previous.IsSet(slot);

    public void Reset()
    {
        Current = default;
        Previous = default;
    }
}
