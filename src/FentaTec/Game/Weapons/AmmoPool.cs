namespace FentaTec.Game.Weapons;

/// <summary>
/// The rounds a character is carrying.
/// </summary>
/// <remarks>
/// <para>
/// <b>Carrying counts, it does not cap.</b> The pool may hold more than any one weapon's magazine. What limits it
/// is a per-type ceiling set through <see cref="SetLimit"/>; absent one, the pool is unbounded.
/// </para>
/// </remarks>
public sealed class AmmoPool
{
    /// <summary>Sets a pool's ceiling; <c>-1</c> removes it, restoring the unbounded pool.</summary>
    /// <remarks>Lowering a pool over-full clamps it at once rather than stranding rounds above the new ceiling.</remarks>
    public void SetLimit(int ammoId, int limit)
    {
        // A limit of -1 is the only sentinel; any other negative value is stored as a real
        // ceiling.
        if (limit == -1)
        {
            _limits.Remove(ammoId);
            return;
        }
        _limits[ammoId] = limit;
        if (_counts.TryGetValue(ammoId, out var carried))
        {
            // A count below zero is raised to zero before the new ceiling applies.
            _counts[ammoId] = Limited(ammoId, carried < 0 ? 0 : carried);
        }
    }

    /// <summary>Every pool with rounds in it, by <c>s_ammo_*</c> id.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<int, int> Contents => _counts;

    // The rounds carried of each type, by id.
    private readonly System.Collections.Generic.Dictionary<int, int> _counts = new();

    // The carrying ceiling of each pool the definition has limited, by id; absent, unbounded.
    private readonly System.Collections.Generic.Dictionary<int, int> _limits = new();

    public int Count(int ammoId) => _counts.TryGetValue(ammoId, out var count) ? count : 0;

    public void Add(int ammoId, int rounds)
    {
        var total = Count(ammoId) + rounds;
        // A negative total, from a negative rounds argument, floors at zero and then meets the
        // ceiling; the sum itself is unchecked int arithmetic.
        _counts[ammoId] = Limited(ammoId, total < 0 ? 0 : total);
    }

    public int Limit(int ammoId) => _limits.TryGetValue(ammoId, out var limit) ? limit : -1;

    /// <summary>
    /// With no ceiling the count passes through unchanged.
    /// </summary>
    private int Limited(int ammoId, int count) => _limits.TryGetValue(ammoId, out var limit) && count > limit ? limit : count;

    public int Take(int ammoId, int wanted)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegative(wanted);
        var carried = Count(ammoId);
        // Takes at most what is carried: 5 carried and 8 wanted yields 5 and leaves 0.
        var taken = carried < wanted ? carried : wanted;
        // A type that was never added gains a zero entry here, so it shows in Contents.
        _counts[ammoId] = carried - taken;
        return taken;
    }

    /// <summary>
    /// Only counts are cleared; ceilings set through SetLimit survive.
    /// </summary>
    public void Clear() => _counts.Clear();
}
