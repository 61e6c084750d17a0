namespace FentaTec.Game.Multiplayer.Modes;

/// <summary>
/// The rule that a player may not stay outside the map's bounds.
/// <para>
/// The bounds come from the level's layout. A player who stays outside them for
/// the layout's whole wait is killed; one who steps back in first is forgotten,
/// and the clock starts afresh the next time they leave.
/// </para>
/// </summary>
public sealed class OutOfBounds
{
    private readonly Dictionary<int, long> _outSince = [];

    /// <summary>
    /// When each player's now-running spell of being outside began, by tick.
    /// </summary>
    public IReadOnlyDictionary<int, long> Outside => _outSince;

    /// <summary>
    /// Kills whoever has stayed out of the map for a whole
    /// <see cref="MpLayout.OutOfBoundsSeconds"/>, and forgets whoever came back first.
    /// <para>
    /// A layout without bounds forgets everyone.
    /// </para>
    /// </summary>
    public void Tick(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);

        var layout = host.Layout;

        if (layout is not { Bounds.Length: > 0 })
        {
            _outSince.Clear();

            return;
        }

        // Rounded up so that a fractional wait is never cut short: 2.5 s at 30 ticks a second
        // gives 75 ticks, and 2.01 s gives 61.
        var waited = (long)Math.Ceiling(layout.OutOfBoundsSeconds * host.TickRate);

        foreach (var slot in host.PlayerSlots)
        {
            if (!host.Match.Players.TryGetValue(slot, out var player) || !player.IsAlive
                || host.World.PositionOf(slot) is not { } at || layout.InBounds(at))
            {
                // A player who is dead, has no position or is back in bounds loses their timer, so
                // the next exit starts counting from zero.
                _outSince.Remove(slot);

                continue;
            }

            if (!_outSince.TryGetValue(slot, out var since))
            {
                _outSince[slot] = tick;
            }
            else if (tick - since >= waited)
            {
                // The timer is removed before the kill, so a player who stays outside after
                // respawning is timed afresh.
                _outSince.Remove(slot);

                host.World.KillPlayer(slot);
            }
        }
    }
}
