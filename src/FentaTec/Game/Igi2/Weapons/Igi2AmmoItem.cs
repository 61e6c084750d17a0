namespace FentaTec.Game.Igi2.Weapons;

/// <summary>
/// A pool of spare rounds &#8212; one <see cref="Igi2Inventory"/> entry, keyed by a full
/// ammo type's id.
/// </summary>
/// <remarks>
/// A top-up is clamped to the pool's <see cref="Limit"/> when one is set; debits are
/// unclamped.
/// </remarks>
public sealed class Igi2AmmoItem
{
    /// <summary>No limit, the sentinel of <see cref="Limit"/>.</summary>
    public const int NoLimit = -1;

    /// <summary>
    /// The model's declared ammo capacity, engaging the top-up clamp &#8212;
    /// <see cref="NoLimit"/> leaves it open.
    /// </summary>
    public int Limit { get; private set; } = NoLimit;

    internal Igi2AmmoItem(Igi2AmmoTypeTask ammoType, int number)
    {
        AmmoType = ammoType;
        Number = number;
    }

    /// <summary>The owned full ammo type.</summary>
    public Igi2AmmoTypeTask AmmoType { get; }

    /// <summary>The owner's slot number for this pool.</summary>
    public int Number { get; }

    /// <summary>Spare rounds owned.</summary>
    public int Count { get; private set; }

    internal void Add(int rounds)
    {
        // The count is summed before clamping, so a negative top-up can fall below zero only while
        // the pool has no limit.
        Count += rounds;
        Clamp();
    }

    /// <summary>
    /// Registers the owner's row limit, as the model script's <c>AccessAmmo</c> task
    /// declares it, and clamps the current count to it.
    /// </summary>
    /// <param name="limit">The owner's declared capacity; <see cref="NoLimit"/> leaves the
    /// pool open.</param>
    internal void SetLimit(int limit)
    {
        // A lower new limit cuts the current count at once; raising it never restores rounds
        // already cut.
        Limit = limit;
        Clamp();
    }

    internal void Empty() => Count = 0;

    /// <summary>
    /// Debits rounds.
    /// </summary>
    /// <remarks>
    /// Debits are unclamped; the caller checks <c>Count</c> first.
    /// </remarks>
    internal void Spend(int rounds) => Count -= rounds;

    private void Clamp()
    {
        // With no limit neither bound applies, so an open pool keeps whatever count it reaches,
        // negatives included.
        if (Limit == NoLimit)
            return;

        // Clamping to zero before the limit check means a limit below zero, other than NoLimit,
        // still gives that negative count on a top-up.
        if (Count < 0)
            Count = 0;
        else if (Count > Limit)
            Count = Limit;
    }
}
