/*
 * Runs a two-team, round-based match on a MatchFlow phase machine. Start resets the match and
 * opens a round, then Tick is called every tick with that tick's deaths and moves the phase
 * through Live, RoundOver and Intermission. Each round applies queued team changes, respawns
 * everyone and records where they stand; those positions are the fallback buy zone. Subclasses
 * pick winners and add behaviour through the virtual hooks. When a team reaches RoundsToWin, or
 * EndNow is called, the match goes to intermission, and PlaysAgain then chooses between a fresh
 * map and ending the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Multiplayer.Modes;

public abstract partial class RoundMode : IGameMode
{
    private readonly int _tickRate;
    /// <summary>
    /// The tick on which the current round began; the freeze and buy timers count from this tick.
    /// </summary>
    private long _roundBegan;
    /// <summary>
    /// Each slot's position at round start, filled only for slots whose position was known; it
    /// serves as the buy-zone centre when the layout has none.
    /// </summary>
    private readonly Dictionary<int, Vector3d> _startedAt = [];
    public abstract string Id { get; }
    /// <summary>
    /// Called only when the clock runs out with both teams still alive; it returns 0 or 1 for a
    /// winning team, or -1, which scores nobody.
    /// </summary>
    protected abstract int TimeoutWinner(IModeHost host);
    public bool IsTeamMode => true;

    public MatchFlow Flow { get; }

    /// <summary>
    /// Rounds at <paramref name="tickRate"/> ticks a second, under the given rules (the defaults
    /// where null).
    /// </summary>
    protected RoundMode(int tickRate, RoundSettings? settings = null)
    {
        // It must be at least 1 because every elapsed-tick-to-seconds conversion divides by it.
        ArgumentOutOfRangeException.ThrowIfLessThan(tickRate, 1);
        _tickRate = tickRate;
        Settings = settings ?? new RoundSettings();
        Flow = new MatchFlow(tickRate);
    }

    public RoundSettings Settings { get; private set; }

    /// <summary>
    /// When set, it maps the previous settings to new ones at each round start, and only there.
    /// </summary>
    public Func<RoundSettings, RoundSettings>? SettingsEachRound { get; set; }

    public OutOfBounds Bounds { get; } = new();

    public bool IsMapOver { get; private set; }

    public int MatchesPlayed { get; private set; }

    public bool PlaysAgain { get; set; }

    protected int TickRate => _tickRate;
    public int RoundsPlayed { get; private set; }

    /// <summary>
    /// When true and Settings.SwapSides is set, the teams swap once, at the start of the round
    /// after RoundsToWin - 1 rounds; with 13 to win, that is after round 12.
    /// </summary>
    protected virtual bool SidesDiffer => false;

    /// <summary>
    /// Gates buying, the freeze window, the freeze time added to the round clock and the round pay.
    /// </summary>
    protected virtual bool HasArmoury => false;

    protected virtual double RoundOverSeconds => Settings.RoundOverSeconds;

    /// <summary>
    /// Example: at 64 ticks a second with FreezeSeconds 15, 320 ticks into the round gives 15 - 5 =
    /// 10 seconds. The result is 0 outside Live or without an armoury.
    /// </summary>
    private double FreezeLeft(long tick) => !HasArmoury || Flow.Phase != MatchPhase.Live
        ? 0
        : Math.Max(0, Settings.FreezeSeconds - ((tick - _roundBegan) / (double)_tickRate));

    /// <summary>
    /// Always returns a message for the player, checking in order: mode, item, buy time, alive,
    /// zone, room, money, and then the hand-over.
    /// </summary>
    public string Buy(IModeHost host, int slot, string asked, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(asked);
        var items = Armoury.For(host.Title);
        if (!HasArmoury || items.Count == 0)
        {
            return "There is nothing to buy in this mode.";
        }

        // Exactly two words with "ammo" first means ammunition for the named gun; any other text
        // is looked up whole as an item.
        var word = asked.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var ammo = word.Length == 2 && string.Equals(word[0], "ammo", StringComparison.OrdinalIgnoreCase);
        var item = Armoury.Find(items, ammo ? word[1] : asked);
        // An unknown item, or ammo for a gun with no ammo price, replies with the catalogue
        // numbered from 1.
        if (item is null || (ammo && item.AmmoPrice <= 0))
        {
            return "Buy: " + string.Join(", ", items.Select((i, n) => string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{n + 1} {i.Id} ${i.Price}"))) + "; ammo <gun> for a gun's ammunition.";
        }

        var name = ammo ? item.Name + " ammo" : item.Name;
        var price = ammo ? item.AmmoPrice : item.Price;
        if (BuyLeft(tick) <= 0)
        {
            return "The buy time is over.";
        }

        if (!host.Match.Players.TryGetValue(slot, out var player) || !player.IsAlive)
        {
            return "Only the living can buy.";
        }

        if (!InBuyZone(host, slot, player.Team))
        {
            return "Buy where your side starts.";
        }

        // For a gun purchase, zero room means the player is already full of its rounds; items with
        // no rounds skip this check.
        if (!ammo && item.Rounds > 0 && host.AmmoRoom(slot, item.Weapon, item.Rounds) == 0)
        {
            return "You can carry no more " + name + ".";
        }

        // A null room is read as not carrying the gun, and zero or less as full.
        int? carried = ammo ? host.AmmoRoom(slot, item.Weapon, item.Rounds) : null;
        if (ammo && carried is null)
        {
            return "You carry no " + item.Name + ".";
        }
        if (ammo && carried <= 0)
        {
            return "Your " + name + " is full.";
        }

        // Money is taken before the hand-over, so a failed Give must pay the price back with
        // Award.
        if (!host.Match.TrySpend(slot, price))
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{name} costs ${price}; you have ${player.Money}.");
        }
        if (!host.Give(slot, item.Weapon, item.Rounds))
        {
            host.Match.Award(slot, price);
            return name + " can't be handed over here.";
        }

        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Bought {name}. ${player.Money} left.");
    }

    /// <summary>
    /// The buy window lasts FreezeSeconds plus BuySeconds from the start of the round, so buying
    /// continues after movement resumes. With freeze 15 and buy 20, 35 seconds in this gives 0.
    /// </summary>
    private double BuyLeft(long tick) => !HasArmoury || Flow.Phase != MatchPhase.Live
        ? 0
        : Math.Max(0, Settings.FreezeSeconds + Settings.BuySeconds - ((tick - _roundBegan) / (double)_tickRate));

    /// <summary>
    /// A slot with no position is refused. Buy-zone points for the player's team, or for any team
    /// where Team is below 0, are checked against each point's radius. Without such points, the
    /// player must be within BuyMetres, converted to world units, of their round-start spot; a slot
    /// with no recorded start may buy anywhere.
    /// </summary>
    private bool InBuyZone(IModeHost host, int slot, int team)
    {
        if (host.World.PositionOf(slot) is not { } from)
        {
            return false;
        }

        var zones = (host.Layout?.Points ?? []).Where(
            p => p.Kind == MpPointKind.BuyZone && (p.Team < 0 || p.Team == team)).ToArray();
        return zones.Length == 0
            ? (!_startedAt.TryGetValue(slot, out var begun) ||
                Vector3d.Distance(begun, from) <= Settings.BuyMetres * WorldScene.UnitsPerMetre)
            : zones.Any(z => Vector3d.Distance(new Vector3d(z.Position[0], z.Position[1], z.Position[2]), from)
                <= z.Radius);
    }

    public int TeamFor(IModeHost host, int slot) => GameModes.FairTeam(host, slot);
    public virtual string Status(long tick) => string.Empty;
    /// <summary>
    /// The end reason is reported only while the round is over or during intermission, so it never
    /// leaks into a live round.
    /// </summary>
    public virtual ModeReport Report(long tick) => new()
    {
        Target = Settings.RoundsToWin,
        Reason = Flow.Phase is MatchPhase.RoundOver or MatchPhase.Intermission ? EndReason : RoundEnd.None,
        BuyLeft = BuyLeft(tick),
        FreezeLeft = FreezeLeft(tick),
    };
    /// <summary>
    /// Set by RoundWinner whenever it decides a round and reset to None at each round start.
    /// </summary>
    protected RoundEnd EndReason { get; set; }

    public void Start(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);
        host.Match.IsFreeForAll = false;
        host.Match.NewMap();
        host.World.BeginMatch();
        RoundsPlayed = 0;
        BeginRound(host, tick);
    }

    public void Tick(IModeHost host, long tick, IReadOnlyList<WorldDeath> deaths)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Deaths are counted before the phase logic, so the elimination check on this tick already
        // sees them.
        GameModes.CountDeaths(host, tick, deaths);

        if (Flow.Phase == MatchPhase.RoundOver)
        {
            // This hook runs before the switch, so on the tick the round-over time expires it
            // still runs once before the next round begins.
            TickRoundOver(host, tick);
        }

        switch (Flow.Phase)
        {
            case MatchPhase.Live:
                // The buy window: nobody moves, only the menu.
                if (FreezeLeft(tick) > 0)
                {
                    host.World.HoldStill(true);
                    TickFrozen(host, tick);
                    return;
                }
                host.World.HoldStill(false);
                Bounds.Tick(host, tick);
                TickRound(host, tick);
                if (RoundWinner(host, tick) is { } roundWon)
                {
                    EndRound(host, tick, roundWon);
                }
                break;

            case MatchPhase.RoundOver:
                // Once the round-over pause ends, a match winner leads to intermission; otherwise
                // sides may swap and a new round begins.
                if (Flow.IsDue(tick))
                {
                    host.World.HoldStill(false);
                    if (MatchWinner(host) is { } won)
                    {
                        Flow.Enter(MatchPhase.Intermission, tick, Settings.IntermissionSeconds, won);
                        break;
                    }
                    if (SidesDiffer && Settings.SwapSides && RoundsPlayed == Settings.RoundsToWin - 1)
                    {
                        host.Match.SwapSides();
                    }
                    BeginRound(host, tick);
                }
                break;

            case MatchPhase.Intermission:
                if (Flow.IsDue(tick))
                {
                    // Without PlaysAgain the phase stays Intermission and only IsMapOver marks the
                    // end.
                    MatchesPlayed++;
                    if (PlaysAgain)
                    {
                        host.Match.NewMap();
                        host.World.BeginMatch();
                        RoundsPlayed = 0;
                        BeginRound(host, tick);
                    }
                    else
                    {
                        IsMapOver = true;
                    }
                }
                break;
        }
    }

    // The living strength of one team.
    protected static int AliveOn(IModeHost host, int team)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Entries with a negative slot are never counted.
        return host.Match.Players.Values.Count(p => p.Slot >= 0 && p.Team == team && p.IsAlive);
    }

    // Everybody on a team, not only the living.
    protected static int PlayersOn(IModeHost host, int team)
    {
        ArgumentNullException.ThrowIfNull(host);
        return host.Match.Players.Values.Count(p => p.Slot >= 0 && p.Team == team);
    }

    protected virtual void TickFrozen(IModeHost host, long tick)
    {
    }

    protected virtual void TickRoundOver(IModeHost host, long tick)
    {
    }

    protected virtual void TickRound(IModeHost host, long tick)
    {
    }

    /// <summary>
    /// A team with no players at all leaves only a timed draw. Otherwise a team wiped out loses at
    /// once, with -1 if both are gone, and TimeoutWinner decides only after that, when the clock
    /// runs out.
    /// </summary>
    protected virtual int? RoundWinner(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (PlayersOn(host, 0) == 0 || PlayersOn(host, 1) == 0)
        {
            if (!Flow.IsDue(tick))
            {
                return null;
            }
            EndReason = RoundEnd.TimeRanOut;
            return -1;
        }

        var alive0 = AliveOn(host, 0);
        var alive1 = AliveOn(host, 1);
        if (alive0 == 0 || alive1 == 0)
        {
            EndReason = RoundEnd.Eliminated;
            return alive0 > 0 ? 0 : alive1 > 0 ? 1 : -1;
        }

        if (!Flow.IsDue(tick))
        {
            return null;
        }
        EndReason = RoundEnd.TimeRanOut;
        return TimeoutWinner(host);
    }

    protected virtual void OnRoundBegun(IModeHost host, long tick)
    {
    }

    /// <summary>
    /// The order matters: team changes come before the respawn so players spawn on their new side,
    /// the settings change before the clock is set, and start positions are read after the respawn.
    /// </summary>
    private void BeginRound(IModeHost host, long tick)
    {
        // Changes made during the last round take effect here, and
        // only here, so everyone enters the round with the same rules.
        foreach (var player in host.Match.Players.Values)
        {
            if (player.NextTeam is { } side)
            {
                player.Team = side;
                player.NextTeam = null;
            }
        }

        host.ResetLevel();
        foreach (var slot in host.PlayerSlots)
        {
            if (host.Match.Players.ContainsKey(slot))
            {
                host.Respawn(slot);
            }
        }

        if (SettingsEachRound is { } vary)
        {
            Settings = vary(Settings);
        }

        // The freeze comes on top of the round time.
        Flow.Enter(MatchPhase.Live, tick, Settings.RoundSeconds + (HasArmoury ? Settings.FreezeSeconds : 0), -1);
        EndReason = RoundEnd.None;
        _roundBegan = tick;
        _startedAt.Clear();
        foreach (var slot in host.PlayerSlots)
        {
            if (host.World.PositionOf(slot) is { } begun)
            {
                _startedAt[slot] = begun;
            }
        }
        OnRoundBegun(host, tick);
    }

    private void EndRound(IModeHost host, long tick, int winner)
    {
        // A draw of -1 scores nobody, yet it is still counted as a played round and still passed
        // to PayRound.
        if (winner >= 0)
        {
            host.Match.AddTeamScore(winner, 1);
        }

        RoundsPlayed++;
        if (HasArmoury)
        {
            host.Match.PayRound(winner);
        }

        Flow.Enter(MatchPhase.RoundOver, tick, RoundOverSeconds, winner);
    }

    /// <summary>
    /// Works only in Live or RoundOver and ends the match on the current scores, with the higher
    /// score winning and a tie giving -1; in any other phase it does nothing.
    /// </summary>
    public void EndNow(IModeHost host, long tick)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (Flow.Phase is MatchPhase.Live or MatchPhase.RoundOver)
        {
            var a = host.Match.ScoreOf(0);
            var b = host.Match.ScoreOf(1);
            Flow.Enter(MatchPhase.Intermission, tick, Settings.IntermissionSeconds,
                a == b ? -1 : a > b ? 0 : 1);
        }
    }

    private int? MatchWinner(IModeHost host)
    {
        // Team 0 is checked first, so it would be returned if both teams had reached the target.
        foreach (var team in new[] { 0, 1 })
        {
            if (host.Match.ScoreOf(team) >= Settings.RoundsToWin)
            {
                return team;
            }
        }
        return null;
    }
}
