using FentaTec.Game.Flow;

namespace FentaTec.Game.Level;

/// <summary>
/// The level's answers to the area criteria: for each <c>CRITERIA_*</c> bit, what counts the
/// occupants of an area under that bit. A game sets its answers once per mission; an area sums the
/// answers of every bit in its mask.
/// </summary>
public sealed class AreaCriteria
{
    private readonly SortedDictionary<int, Func<AreaActivateTask, int, int>> _counts = [];

    /// <summary>
    /// Sets the counter for criterion <paramref name="criterion"/>; it is given the area and the
    /// area's whole mask. A later call for the same criterion replaces the earlier one.
    /// </summary>
    public void Set(int criterion, Func<AreaActivateTask, int, int> count)
    {
        ArgumentNullException.ThrowIfNull(count);
        _counts[criterion] = count;
    }

    /// <summary>
    /// The occupants of <paramref name="area"/> under <paramref name="mask"/>: the sum over every
    /// set criterion the mask holds, so an occupant matching two bits counts twice. Bits with no
    /// counter add nothing.
    /// </summary>
    public int Count(AreaActivateTask area, int mask)
    {
        ArgumentNullException.ThrowIfNull(area);
        int count = 0;
        foreach ((int criterion, Func<AreaActivateTask, int, int> counter) in _counts)
        {
            if ((criterion & mask) != 0)
            {
                count += counter(area, mask);
            }
        }

        return count;
    }
}
