namespace FentaTec.Engine.Tasks;

/// <summary>
/// A script status flag together with its shadow: <see cref="Value"/> is the live flag and
/// <see cref="Last"/> the value it had when the shadow was last updated, so a change reads as an edge.
/// </summary>
public sealed class ScriptFlag
{
    /// <summary>
    /// Starts with no edge, since the live value and the shadow are equal.
    /// </summary>
    public ScriptFlag(bool value = false)
    {
        Value = value;
        Last = value;
    }

    /// <summary>The live flag, read and written by scripts.</summary>
    public bool Value { get; set; }

    /// <summary>The shadow of the flag.</summary>
    public bool Last { get; private set; }

    /// <summary>Whether the flag has been raised since the shadow was updated.</summary>
    public bool IsRisingEdge => Value && !Last;

    /// <summary>
    /// True only on the tick the flag drops; a flag that stays low gives no edge after CommitTick.
    /// </summary>
    public bool IsFallingEdge => !Value && Last;

    /// <summary>
    /// Copies the flag onto its shadow: the state this tick becomes the one the next tick lags behind.
    /// </summary>
    public void CommitTick()
    {
        Last = Value;
    }

    /// <summary>
    /// Rolls the flag back to a recorded state, restoring both the live value and the shadow.
    /// </summary>
    public void Restore(bool value, bool last)
    {
        Value = value;
        Last = last;
    }

    /// <summary>
    /// Lowers the flag, keeping its previous value as the shadow.
    /// </summary>
    public void EndPulse()
    {
        // After the pulse, Last holds the old value, so a flag that was raised reads as a falling
        // edge until the next commit.
        Shift(false);
    }

    /// <summary>
    /// Raises (or lowers) the flag: the new state becomes the live value and the old one the shadow,
    /// so the change is one edge.
    /// </summary>
    public void Shift(bool value)
    {
        // The order matters: the old live value has to be copied to the shadow before it is
        // overwritten.
        Last = Value;
        Value = value;
    }

    public override string ToString() => $"{Value} (was {Last})";
}
