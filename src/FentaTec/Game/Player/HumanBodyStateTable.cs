namespace FentaTec.Game.Player;

/// <summary>
/// Which animation each state plays, and whether the clip loops.
/// </summary>
public sealed class HumanBodyStateTable
{
    /// <summary>
    /// The animation number of a state that has no clip of its own.
    /// </summary>
    public const int SelfDriven = 0;

    /// <summary>
    /// Indexed by state number; entry n holds state n's clip and mode.
    /// </summary>
    private readonly (int Animation, int Mode)[] _entries;

    public HumanBodyStateTable(params (int Animation, int Mode)[] entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // An empty table is refused so that StateCount is never zero.
        ArgumentOutOfRangeException.ThrowIfZero(entries.Length);
        // The entries are copied so the caller's array can change later without altering this
        // table.
        _entries = [.. entries];
    }

    /// <summary>
    /// Returns a copy of the table with the animations of the given states
    /// replaced. The modes do not change.
    /// </summary>
    public HumanBodyStateTable WithAnimations(params (int Animation, int Replacement)[] clips)
    {
        ArgumentNullException.ThrowIfNull(clips);
        // The copy keeps this table unchanged; the result is a new table.
        var entries = (_entries[..]);
        // Each pair names a state and its new clip; a state outside the table throws
        // IndexOutOfRangeException, and a later pair for the same state wins.
        foreach (var (from, to) in clips)
            entries[from] = (to, entries[from].Mode);
        return new HumanBodyStateTable(entries);
    }

    /// <summary>
    /// The number of states in the table.
    /// </summary>
    public int StateCount => _entries.Length;

    /// <summary>
    /// The animation a state plays, or <c>-1</c> when it has none or is out of range.
    /// </summary>
    public int AnimationOf(int state) =>
        Contains(state) && _entries[state].Animation is var a and not SelfDriven ? a : -1;

    /// <summary>The mode of a state's clip, or <c>-1</c> when out of range.</summary>
    public int ModeOf(int state) => Contains(state) ? _entries[state].Mode : -1;

    /// <summary>
    /// Mode 1 repeats its clip forever.
    /// </summary>
    public bool Loops(int state) => ModeOf(state) == 1;

    /// <summary>
    /// True when the state has no clip of its own.
    /// </summary>
    public bool IsSelfDriven(int state) =>
        Contains(state) && _entries[state].Animation == SelfDriven;

    /// <summary>
    /// Lets every lookup answer -1 or false for negative or too-large states instead of throwing.
    /// </summary>
    private bool Contains(int state) => state >= 0 && state < _entries.Length;
}
