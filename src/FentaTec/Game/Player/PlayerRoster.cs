/*
 * Keeps players in insertion order and serves them by index, by enumeration, and through a
 * nearest-by-measure search. Add skips a player already in the list, while Set replaces the whole
 * roster with zero or one player.
 */
namespace FentaTec.Game.Player;

/// <summary>
/// An ordered roster for simultaneous local players. Slot 0 is the primary.
/// </summary>
public sealed class PlayerRoster<TPlayer> : IReadOnlyList<TPlayer>
    where TPlayer : class
{
    private readonly List<TPlayer> _players = [];

    public TPlayer? Primary => _players.Count > 0 ? _players[0] : null;

    public int Count => _players.Count;

    public TPlayer this[int index] => _players[index];

    /// <summary>
    /// Set(null) empties the roster, so Primary becomes null.
    /// </summary>
    public void Set(TPlayer? player)
    {
        _players.Clear();
        if (player is not null) _players.Add(player);
    }

    public void Add(TPlayer player)
    {
        ArgumentNullException.ThrowIfNull(player);
        // A duplicate is ignored silently and the existing order is kept.
        if (!_players.Contains(player)) _players.Add(player);
    }

    /// <summary>
    /// Later players shift down, so removing slot 0 makes the former slot 1 the Primary.
    /// </summary>
    public bool Remove(TPlayer player) => _players.Remove(player);

    public void Clear() => _players.Clear();

    public int IndexOf(TPlayer? player) => player is null ? -1 : _players.IndexOf(player);

    /// <summary>
    /// Returns the player with the smallest measurement.
    /// Null measurements are skipped.
    /// </summary>
    public TPlayer? Nearest(Func<TPlayer, double?> measure)
    {
        ArgumentNullException.ThrowIfNull(measure);
        TPlayer? result = null;
        double best = double.PositiveInfinity;
        foreach (var player in _players)
        {
            // The strict less-than check keeps the earlier player on ties and skips NaN. For
            // example, measures 5, null, 3, 3 return the third player. An empty roster, or one
            // with only null measures, returns null.
            if (measure(player) is not { } distance || !(distance < best))
                continue;
            result = player;
            best = distance;
        }

        return result;
    }

    /// <summary>
    /// The struct enumerator lets foreach avoid boxing; changing the list while enumerating throws.
    /// </summary>
    public List<TPlayer>.Enumerator GetEnumerator() => _players.GetEnumerator();

    IEnumerator<TPlayer> IEnumerable<TPlayer>.GetEnumerator() => _players.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() =>
        _players.GetEnumerator();
}
