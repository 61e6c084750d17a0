using FentaTec.Game.World;

namespace FentaTec.Game.Multiplayer;

/// <summary>One attack-and-defend round of an objective match, driven from the
/// server tick. Objectives play out in order; resolving the last one ends the
/// mission, and after a pause the round starts again.</summary>
public sealed class ObjectiveRound
{
    /// <summary>Ticks between rounds, so the end-round screen has time to be read.</summary>
    public const int RestartTicks = 600;

    private readonly IReadOnlyList<IRoundObjective> _objectives;
    private readonly Match _match;
    private readonly int _tickRate;
    private readonly HashSet<IRoundObjective> _won = new();
    private readonly HashSet<IRoundObjective> _failed = new();
    private long _endTick;
    private int _restart;

    public ObjectiveRound(IReadOnlyList<IRoundObjective> objectives, Match match, int tickRate)
    {
        _objectives = objectives ?? throw new ArgumentNullException(nameof(objectives));
        _match = match ?? throw new ArgumentNullException(nameof(match));
        _tickRate = tickRate;
    }

    /// <summary>The order the current side is playing.</summary>
    public int Current { get; private set; }

    /// <summary>The side attacking right now; -1 before a round starts.</summary>
    public int AttackingTeam { get; private set; } = -1;

    /// <summary>The side that won the last round; -1 until one is over.</summary>
    public int LastWinner { get; private set; } = -1;

    /// <summary>How long the side in play has left.</summary>
    public double SecondsLeft(long tick)
        => Math.Max(0, (double)(_endTick - tick) / _tickRate);

    public void Start(long tick)
    {
        _won.Clear();
        _failed.Clear();
        _restart = 0;
        // The limit is in minutes; with a tick rate of 60 and ten minutes this puts the end 36000
        // ticks ahead. 60L keeps the product in long.
        _endTick = tick + _match.Rules.ObjectiveMaxMinutes * 60L * _tickRate;
        // Advance(0) looks for order 1, so orders are expected to start at 1 and run without gaps;
        // a gap ends the mission early.
        Advance(0);
    }

    /// <summary>Runs once per server tick. <paramref name="resolver"/> is whoever
    /// just completed the current objective, credited when it is won.</summary>
    public RoundEvent Tick(long tick, int resolver = -1)
    {
        // While the restart countdown runs nothing else is checked; reaching zero starts a fresh
        // round on this same tick.
        if (_restart > 0)
        {
            if (--_restart == 0) { Start(tick); return RoundEvent.Restart; }
            return RoundEvent.None;
        }
        // Current is 0 after a mission ends and before Start, so an idle round does nothing.
        if (Current == 0) return RoundEvent.None;

        if (tick >= _endTick) return EndMission();

        var objective = Find(Current);
        if (objective == null) return EndMission();

        bool won = objective.IsCompleted();
        // A won objective is never also checked for failure, so winning takes precedence when both
        // hold.
        bool failed = !won && objective.IsFailed();
        if (!won && !failed) return RoundEvent.None;

        if (won) { _won.Add(objective); _match.ObjectiveWon(objective.Team, resolver); }
        else { _failed.Add(objective); _match.ObjectiveWon(Other(objective.Team), resolver: -1); }

        return Advance(Current) ? RoundEvent.ObjectiveResolved : EndMission();
    }

    private RoundEvent EndMission()
    {
        // The team of the lowest-order objective counts as the attacker for the whole round; with
        // no objectives it falls back to team 0.
        int attacker = _objectives.OrderBy(o => o.Order).FirstOrDefault()?.Team ?? 0;
        // The attacker wins only if every objective was won, so a time-out or any failure hands
        // the round to the defenders.
        LastWinner = _objectives.All(_won.Contains) ? attacker : Other(attacker);

        _match.RoundOver(LastWinner);
        Current = 0;
        AttackingTeam = -1;
        _match.DefendingTeam = -1;
        _restart = RestartTicks;
        return RoundEvent.MissionOver;
    }

    /// <summary>Moves to the next order in sequence, if there is one — and records
    /// which side attacks it.</summary>
    private bool Advance(int from)
    {
        var next = Find(from + 1);
        if (next == null) return false;

        Current = next.Order;
        AttackingTeam = next.Team;
        _match.DefendingTeam = Other(next.Team);
        return true;
    }

    private IRoundObjective? Find(int order)
    {
        foreach (var objective in _objectives)
            if (objective.Order == order) return objective;
        return null;
    }

    /// <summary>
    /// Any team value other than 0 maps to 0, so only two sides are supported.
    /// </summary>
    private static int Other(int team) => team == 0 ? 1 : 0;
}
