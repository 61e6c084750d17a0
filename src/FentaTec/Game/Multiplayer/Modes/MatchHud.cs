namespace FentaTec.Game.Multiplayer.Modes;

using FentaTec.Core.Numerics;
using FentaTec.Game.World;

/// <summary>
/// The screen of an online match, read off the match state and the scoreboard for the
/// local player: the clock, the sides and their scores, the bomb's state, what the use key
/// does, the money and the result of a round or of the match.
/// </summary>
public sealed record MatchHud
{
    // -- the match, whatever the mode ----------------------------------------------

    /// <summary>The mode's id.</summary>
    public string Mode { get; init; } = string.Empty;

    /// <summary>The mode's name on the menus.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Which part of the match the round has reached.</summary>
    public MatchPhase Phase { get; init; }

    /// <summary>The round being played, showing modes only; zero elsewhere.</summary>
    public int Round { get; init; }

    /// <summary>The wins that finish a showing match; zero while it runs unscored.</summary>
    public int Target { get; init; }

    /// <summary>
    /// The time left in the round, or in the freeze while one runs; null when there is no
    /// clock.
    /// </summary>
    public string? Clock { get; init; }

    /// <summary>True once the round has ten seconds or fewer left outside the freeze.</summary>
    public bool ClockUrgent { get; init; }

    /// <summary>True while the contest is paused for planning rather than being fought.</summary>
    public bool Frozen { get; init; }

    /// <summary>One side of the contest; null in a free-for-all.</summary>
    public TeamStrip? Left { get; init; }

    /// <summary>The other side; null in a free-for-all.</summary>
    public TeamStrip? Right { get; init; }

    /// <summary>Which job this round gives the local side; null when the mode names none.</summary>
    public string? Role { get; init; }

    /// <summary>The local player's kills in a free-for-all; zero in a team mode.</summary>
    public int OwnScore { get; init; }

    /// <summary>Where the local player stands in a free-for-all; zero in a team mode.</summary>
    public int OwnRank { get; init; }

    /// <summary>
    /// The best other player in a free-for-all: the leader, or the runner-up while the local
    /// player leads; empty in a team mode.
    /// </summary>
    public string LeaderName { get; init; } = string.Empty;

    /// <summary>That player's kills.</summary>
    public int LeaderScore { get; init; }

    /// <summary>How many people are playing.</summary>
    public int Players { get; init; }

    // -- the round's contract ------------------------------------------------------

    /// <summary>The planted objective's name; empty while nothing is planted.</summary>
    public string Planted { get; init; } = string.Empty;

    /// <summary>The fuse left on it as m:ss; null while nothing is planted.</summary>
    public string? Fuse { get; init; }

    /// <summary>That time as a 0..1 fraction, for a bar.</summary>
    public float FuseFraction { get; init; }

    /// <summary>
    /// The work being done at the moment, as a 0..1 fraction, or null while nothing is
    /// being worked on.
    /// </summary>
    public float? Progress { get; init; }

    /// <summary>What the bar is for.</summary>
    public string? ProgressLabel { get; init; }

    /// <summary>The team beside a player standing in a work site.</summary>
    public string? TeamNote { get; init; }

    /// <summary>What the fire/use key does here; null when there is nothing to say.</summary>
    public ModeHint? Hint { get; init; }

    /// <summary>The attacking side's line on where the bomb is; null otherwise.</summary>
    public string? BombNote { get; init; }

    /// <summary>The local player's standing in a team mode; null in a free-for-all.</summary>
    public TeamPick? Teams { get; init; }

    /// <summary>True while the local player carries the bomb.</summary>
    public bool CarriesBomb { get; init; }

    /// <summary>True while the bomb is dropped or flying.</summary>
    public bool BombIsLoose { get; init; }

    /// <summary>Where the dropped bomb lies on the world grid; null otherwise.</summary>
    public Vector3d? BombMarkAt { get; init; }

    /// <summary>How the round or match stands for the local player; null while it is in progress.</summary>
    public ResultCard? Result { get; init; }

    /// <summary>The local player's bank in the round-based modes; null elsewhere.</summary>
    public int? Money { get; init; }

    /// <summary>Change since the local player's last accounted frame.</summary>
    public int? MoneyChange { get; init; }

    /// <summary>Time left of the purchase window while it is open; null otherwise.</summary>
    public string? BuyClock { get; init; }

    /// <summary>True in the deathmatch modes during the early phases while the local player is alive.</summary>
    public bool FreeLoadout { get; init; }

    /// <summary>
    /// What is holding the round, named where the player can read it, when something is:
    /// the warmup or the strategy time. Null otherwise.
    /// </summary>
    public string? Notice { get; init; }

    /// <summary>The map-pool ballots; null when the mode does not pool them.</summary>
    public NextMapVote? MapVote { get; init; }

    // ------------------------------------------------------------------------------

    /// <summary>True in a team mode, which is most of the screen.</summary>
    public bool HasTeams => this.Left is not null;

    /// <summary>
    /// Share of the planted bomb's blast that reaches the local player; zero when none does.
    /// </summary>
    public float BlastRisk { get; init; }

    // -- building ------------------------------------------------------------------

    /// <summary>
    /// Read the screen off the match state. Null in co-op or when no mode is set.
    /// </summary>
    /// <param name="localEntity">The local player's entity, null before one is confirmed.</param>
    /// <param name="ownPosition">Where the local player stands, when known.</param>
    /// <param name="layout">The map's layout, needed to find the bomb sites.</param>
    public static MatchHud? Of(
        MatchState state,
        double secondsSince,
        Scoreboard? board,
        int? localEntity,
        Vector3d? ownPosition = null,
        MpLayout? layout = null,
        LocalUse? use = null,
        bool bombInHand = true)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Co-op has no match screen, and an unset mode means there is nothing to read yet.
        if (state.Mode == "coop" || string.IsNullOrEmpty(state.Mode))
        {
            return null;
        }

        var report = state.Report ?? ModeReport.None;
        var lines = board?.Lines ?? [];
        // Before the local entity is confirmed, or when it is not on the board, own stays null and
        // every own-based field falls back to its empty value.
        var found = localEntity is { } entity ? Array.FindIndex(lines, l => l.Entity == entity) : -1;
        ScoreboardLine? own = found >= 0 ? lines[found] : null;
        var teams = GameModes.HasTeams(state.Mode);

        var showing = state.Mode is "elim" or "sd";
        // Report times are counted from the snapshot, so the seconds since it are subtracted and
        // the result is floored at zero rather than going negative between snapshots.
        double? clock = state.SecondsLeft is { } total ? Math.Max(0, total - secondsSince) : null;
        // The freeze exists only while live; during it the clock shows the freeze rather than the
        // round, and urgency is suppressed until it ends. A freeze of 4.0 reported at 1.5 seconds
        // since shows 2.5.
        var freeze = state.Phase == MatchPhase.Live ? Math.Max(0, report.FreezeLeft - secondsSince) : 0;
        if (freeze > 0)
        {
            clock = freeze;
        }

        var hud = new MatchHud
        {
            Mode = state.Mode,
            Title = GameModes.Title(state.Mode),
            Phase = state.Phase,
            Round = showing ? state.Round : 0,
            Target = report.Target,
            Clock = clock is { } c ? MatchState.Clock(c) : null,
            ClockUrgent = state.Phase == MatchPhase.Live && freeze <= 0 && clock is <= 10,
            Frozen = freeze > 0,
            Players = lines.Length,
            Notice = state.Phase switch
            {
                MatchPhase.Warmup => "WARMUP  ·  THE MATCH BEGINS WHEN THE CLOCK RUNS OUT",
                _ when freeze > 0 =>
                    "STRATEGY TIME  ·  BUY AND PLAN  ·  THE ROUND BEGINS WHEN THE CLOCK RUNS OUT",
                _ => null,
            },
        };

        var team = own?.Team ?? -1;
        if (teams)
        {
            // The local player's side first, the other one beside it.
            var ours = (uint)team <= 1 ? team : 0;
            var theirs = ours == 0 ? 1 : 0;
            hud = hud with
            {
                Left = Strip(ours, board, lines, own),
                Right = Strip(theirs, board, lines, own),
                // Attack and defend follows the scenario's own split, so a mode that says
                // nothing about it says nothing here.
                Role = report.Attackers >= 0 && team >= 0
                    ? team == report.Attackers ? "ATTACK" : "DEFEND"
                    : null,
                Teams = TeamPick.Of(lines, team),
            };
        }
        else
        {
            var order = lines.OrderByDescending(x => x.Kills).ToArray();
            var ownScore = own?.Kills ?? 0;
            var next = order.Length == 0 ? (ScoreboardLine?)null : order[0];
            // When the local player tops the list, the runner-up is shown instead, so the line
            // names whoever is chasing. Ties keep the scoreboard's order because OrderByDescending
            // is stable.
            var ahead = own is { } o && next is { } n && n.Slot == o.Slot && order.Length > 1
                ? order[1]
                : next;
            hud = hud with
            {
                OwnScore = ownScore,
                OwnRank = 1 + lines.Count(x => x.Kills > ownScore),
                LeaderName = ahead?.Name ?? string.Empty,
                LeaderScore = ahead?.Kills ?? 0,
            };
        }

        if (report.Planted.Length > 0)
        {
            var fuse = Math.Max(0, report.FuseLeft - secondsSince);
            hud = hud with
            {
                Planted = report.Planted,
                Fuse = MatchState.Clock(fuse),
                FuseFraction = report.FuseSeconds > 0 ? (float)Math.Clamp(fuse / report.FuseSeconds, 0, 1) : 0,
                BlastRisk = own is { } exposed
                    && report.Risks.FirstOrDefault(r => r.Slot == exposed.Slot) is { Share: > 0 } risk
                        ? risk.Share : 0f,
            };
        }

        // -- the team game's non-combat work, named here rather than in each mode --

        if (state.Phase == MatchPhase.Live && report.Attackers >= 0
            && report.Planted.Length == 0 && own is { } player && player.Team == report.Attackers)
        {
            var holder = Array.FindIndex(lines, l => l.Slot == report.Carrier);
            var carrier = holder >= 0 ? lines[holder].Name : null;
            hud = hud with
            {
                // A lost bomb stays lost until one of them walks over it, and the screen
                // says that instead of naming whoever it last belonged to.
                BombNote = report.Carrier == player.Slot
                    ? "YOU CARRY THE BOMB"
                    : report.DroppedAt is not null
                        ? "THE BOMB IS DOWN  ·  WALK OVER IT TO TAKE IT"
                        : carrier is { Length: > 0 }
                            ? carrier.ToUpperInvariant() + " CARRIES THE BOMB"
                            : null,
                BombMarkAt = report.DroppedAt,
                CarriesBomb = report.Carrier == player.Slot,
                BombIsLoose = report.DroppedAt is not null || report.BombFlies,
            };
        }

        ModeHint? hint = state.Phase == MatchPhase.Live && own is { IsAlive: true } working
            && ownPosition is { } at
                ? HintFor(report, working, at, layout, false, bombInHand)
                : null;
        // The hint's Keyed flag tells the work whether the use key currently means plant or
        // defuse, so it can start a bar; a non-keyed hint, such as switching to the bomb, never
        // does.
        hud = Work(hud, report, lines, own, secondsSince, use, hint is { Keyed: true });
        // Once the work reports its own bar, the hint is left as the work set it.
        if (hud.Progress is null)
        {
            hud = hud with { Hint = hint };
        }

        var buyLeft = Math.Max(0, report.BuyLeft - secondsSince);
        hud = hud with
        {
            Money = showing ? own?.Money : null,
            BuyClock = buyLeft > 0 && own is { IsAlive: true } ? MatchState.Clock(buyLeft) : null,
            FreeLoadout = state.Mode is "tdm" or "ffa" && state.Phase is MatchPhase.Warmup or MatchPhase.Intermission
                && own is { IsAlive: true },
        };

        return hud with { Result = ResultOf(state, report, own, hud, clock) };
    }

    /// <summary>One side of the match, over however many rounds it has played.</summary>
    private static TeamStrip Strip(int team, Scoreboard? board, ScoreboardLine[] lines, ScoreboardLine? own)
    {
        var score = board is null ? 0 : team == 0 ? board.GoodScore : board.BadScore;
        // The local player sorts first and the rest by slot, so the alive pips keep a stable order
        // between frames and the player's own pip is always first.
        var alive = lines.Where(l => l.Team == team).OrderBy(l => own is { } o && l.Slot == o.Slot ? 0 : 1)
            .ThenBy(l => l.Slot).Select(l => l.IsAlive).ToArray();

        return new TeamStrip(team, MatchState.TeamName(team).ToUpperInvariant(), score, alive,
            own is { } o2 && o2.Team == team);
    }

    /// <summary>
    /// What the key does to the player at the moment, when it does something: a bomb to
    /// plant where they stand, or a bomb to take apart on the other team. Nothing while
    /// work is already running.
    /// </summary>
    private static ModeHint? HintFor(
        ModeReport report,
        ScoreboardLine own,
        Vector3d where,
        MpLayout? layout,
        bool working,
        bool bombInHand)
    {
        var team = own.Team;
        if (working || report.Attackers < 0)
        {
            return null;
        }

        if (report.Planted.Length == 0 && team == report.Attackers
            && report.Carrier == own.Slot && layout is not null)
        {
            foreach (var point in layout.Points)
            {
                if (point.Kind == MpPointKind.BombSite
                    && Vector3d.Distance(new Vector3d(point.Position[0], point.Position[1], point.Position[2]), where) <= point.Radius)
                {
                    return bombInHand
                        ? new ModeHint("HOLD", "OR FIRE TO PLANT THE BOMB AT " + point.Id, true)
                        : new ModeHint("SWITCH TO THE BOMB", "TO PLANT IT AT " + point.Id, false);
                }
            }
        }

        // The defuse reach is in metres while positions are on the world grid, counted as 4096
        // units to the metre; the bomb's position alone decides the hint, with no layout needed.
        return report is { BombAt: { } bomb } && team != report.Attackers
            && Vector3d.Distance(bomb, where) <= new BombSettings().DefuseMetres * WorldScene.UnitsPerMetre
            ? new ModeHint("HOLD", "TO DEFUSE THE BOMB", true)
            : null;
    }

    /// <summary>
    /// The bar of the plant or defuse the local player is doing, and the note naming a teammate
    /// who is doing one. The server's report is the truth, carried on by the seconds since it
    /// came; until the report shows the local player's own work, a use key held where the hint
    /// says it plants or defuses starts the bar from the seconds it has been held.
    /// </summary>
    private static MatchHud Work(
        MatchHud hud,
        ModeReport report,
        ScoreboardLine[] lines,
        ScoreboardLine? own,
        double secondsSince,
        LocalUse? use,
        bool keyed)
    {
        var bomb = new BombSettings();
        ModeWork? mine = null;
        foreach (var work in report.Working)
        {
            if (own is { } player && work.Slot == player.Slot)
            {
                mine = work;
            }
            else if (own is { } watcher && Array.FindIndex(lines, l => l.Slot == work.Slot) is var at and >= 0
                && lines[at].Team == watcher.Team)
            {
                hud = hud with
                {
                    TeamNote = lines[at].Name.ToUpperInvariant() + (work.Defusing ? " IS DEFUSING THE BOMB" : " IS PLANTING THE BOMB"),
                };
            }
        }

        float? progress = null;
        bool defusing;
        if (mine is { } ownWork)
        {
            defusing = ownWork.Defusing;
            var total = defusing ? bomb.DefuseSeconds : bomb.PlantSeconds;
            progress = (float)Math.Clamp(ownWork.Progress + secondsSince / total, 0, 1);
        }
        else
        {
            defusing = report.Planted.Length > 0;
            if (keyed && use is { Held: true } held)
            {
                progress = (float)Math.Clamp(held.Seconds / (defusing ? bomb.DefuseSeconds : bomb.PlantSeconds), 0, 1);
            }
        }

        return progress is null
            ? hud
            : hud with
            {
                Progress = progress,
                ProgressLabel = defusing ? "DEFUSING THE BOMB" : "PLANTING THE BOMB",
                Hint = new ModeHint("HOLD", defusing ? "TO DEFUSE THE BOMB" : "TO PLANT THE BOMB", true),
            };
    }

    private static ResultCard? ResultOf(MatchState state, ModeReport report, ScoreboardLine? own, MatchHud hud, double? clock)
    {
        var team = own?.Team ?? -1;
        var teams = hud.HasTeams;
        var win = state.Winner >= 0
            ? teams ? team < 0 ? 0 : state.Winner == team ? 1 : -1
                : own is { } player ? state.Winner == player.Slot ? 1 : -1 : 0
            : 0;
        // During the intermission the clock counts down to the next match, so it is reused as that
        // countdown.
        var left = clock is { } value ? "NEXT MATCH IN " + MatchState.Clock(value) : string.Empty;

        return state.Phase switch
        {
            MatchPhase.RoundOver => new ResultCard(
                state.Winner < 0 ? "ROUND DRAWN"
                    : win == 0 ? state.WinnerName.ToUpperInvariant() + " WIN THE ROUND"
                    : win > 0 ? "ROUND WON" : "ROUND LOST",
                ReasonOf(report.Reason, win), win),

            MatchPhase.Intermission => teams
                ? new ResultCard(
                    state.Winner < 0 ? "DRAW" : win == 0 ? state.WinnerName.ToUpperInvariant() + " WIN" : win > 0 ? "VICTORY" : "DEFEAT",
                    (hud.Left?.Score ?? 0) + " – " + (hud.Right?.Score ?? 0) + (left.Length > 0 ? "  ·  " + left : string.Empty),
                    win)
                : new ResultCard(
                    win > 0 ? "VICTORY" : state.WinnerName.Length > 0 ? state.WinnerName.ToUpperInvariant() + " WINS" : "DRAW",
                    string.Join("  ·  ", new[] { own is null ? string.Empty : "YOU PLACED " + Ordinal(hud.OwnRank), left }
                        .Where(x => x.Length > 0)),
                    win),

            _ => null,
        };
    }

    private static string ReasonOf(RoundEnd reason, int outcome) => reason switch
    {
        RoundEnd.Eliminated => outcome < 0 ? "YOUR TEAM WAS ELIMINATED" : "ENEMY ELIMINATED",
        RoundEnd.TimeRanOut => "TIME RAN OUT",
        RoundEnd.Detonated => "TARGET DESTROYED",
        RoundEnd.Defused => "BOMB DEFUSED",
        _ => string.Empty,
    };

    /// <summary>The place with its suffix: 1ST, 2ND, 3RD, and 11TH to 13TH done properly.</summary>
    private static string Ordinal(int n) => FormattableString.Invariant($"{n}")
        + ((n % 100) is 11 or 12 or 13 ? "TH" : (n % 10) switch { 1 => "ST", 2 => "ND", 3 => "RD", _ => "TH" });
}
