/*
 * Gathers soldier AI diagnostics from a shared SoldierContext, reading its brains and tick counter
 * and writing through its logger. Some logs are tied to the tick: a heartbeat and gunner check
 * every 300 ticks, a combined drain log at most every 30 ticks, and engaging detail at most every
 * 60. Other reports are kept quiet until something changes, by remembering the last combat text,
 * the gunner state per runtime, and the channel writes already logged. RecordTravel adds up
 * walk-step samples, which LogAiSummary later turns into a mean speed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi1.Player;
using FentaTec.Game.Player;
using FentaTec.Scripting.Runtime;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Periodic logging and travel-rate measurement for the soldier orchestrator. These
/// methods only emit logs and record readings; the per-tick movement logic stays in
/// <see cref="SoldierOrchestrator"/>.
/// </summary>
internal sealed class SoldierDiagnostics
{
    // Dedicated log category for the per-tick AI traces, separate from Soldier.Flow.
    // Muting "Soldier.Trace" in the logger settings silences them without losing the
    // once-per-300-ticks heartbeat or any other Soldier.Flow line.
    private const string TraceLogCategory = "Soldier.Trace";

    /// <summary>
    /// Supplies Brains, TickCount, Logger and SnapToGround to every method here.
    /// </summary>
    private readonly SoldierContext _context;
    /// <summary>
    /// Channel-write keys already logged, compared ordinally; it only grows, so each distinct key
    /// is logged once for the life of this object.
    /// </summary>
    private readonly HashSet<string> _reportedChannels;
    /// <summary>
    /// Last gunner state string per runtime id, so ReportGunner logs a soldier only when its state
    /// text changes.
    /// </summary>
    private readonly Dictionary<int, string> _lastGunnerRuntimeReports;
    /// <summary>
    /// Starts empty, and a built report is never empty, so the first non-quiet combat report is
    /// always logged.
    /// </summary>
    private string _lastCombatReport;
    /// <summary>
    /// Starts at zero, so no per-soldier engaging detail is logged before tick 60.
    /// </summary>
    private int _lastCombatDetailTick;
    private int _lastDrainLogTick;

    public SoldierDiagnostics(SoldierContext context)
    {
        _context = context;
        _reportedChannels = new HashSet<string>(StringComparer.Ordinal);
        _lastGunnerRuntimeReports = new Dictionary<int, string>();
        _lastCombatReport = string.Empty;
        // Starts at -100 so the first drain check passes even at tick 0: 0 - (-100) = 100, which
        // is at least 30.
        _lastDrainLogTick = -100;
    }

    /// <summary>Distance samples of walking soldiers, for the walk-speed check.</summary>
    public int TravelSamples { get; private set; }
    /// <summary>Accumulated per-tick displacement across those samples.</summary>
    public double TravelTotal { get; private set; }
    /// <summary>
    /// Largest single displacement seen among the recorded samples.
    /// </summary>
    public double TravelMax { get; private set; }

    /// <summary>
    /// Each call adds one sample; the caller decides which movements count as walking.
    /// </summary>
    public void RecordTravel(double travel)
    {
        TravelSamples++;
        TravelTotal += travel;
        TravelMax = Math.Max(TravelMax, travel);
    }

    /// <summary>Logs the 300-tick heartbeat and, when tracing is enabled, the per-soldier traces.</summary>
    public void Heartbeat()
    {
        // Runs on ticks 1, 301, 601 and so on; ticks 0 and 300 fail the check.
        if (_context.TickCount % 300 != 1)
        {
            return;
        }

        // Counts brains with any route, whether or not the current command moves them.
        int onPatrol = _context.Brains.Values.Count(b => b.Route is not null);
        var activities = new Dictionary<string, int>();
        foreach (Igi1HumanAi b in _context.Brains.Values)
        {
            string key = b.Activity.ToString();
            // GetValueOrDefault gives 0 for a new key, so the first brain with an activity stores
            // 1.
            activities[key] = activities.GetValueOrDefault(key) + 1;
        }
        string breakdown = string.Join(", ", activities.OrderByDescending(p => p.Value)
            .Select(p => $"{p.Key}={p.Value}"));
        _context.Logger.Information("Soldier.Flow", $"heartbeat tick={_context.TickCount} brains={_context.Brains.Count}" +
            $" onPatrol={onPatrol} [{breakdown}]");

        // NPC_FRIENDLY soldiers (the nun, Faith, Revid and the rest), the colliding guards,
        // and a periodic dump of how the pair at the compound gate resolve.
        if (_context.Logger.IsEnabled(LogLevel.Debug, TraceLogCategory))
        {
        // Debug alone traces only friendly soldiers; Trace also traces every guard.
        bool dumpGateDetail = _context.Logger.IsEnabled(LogLevel.Trace, TraceLogCategory);
        foreach (KeyValuePair<SoldierView, Igi1HumanAi> entry in _context.Brains)
        {
            HumanSoldierTask soldier = entry.Key.Soldier;
            // A soldier with no HumanAiTask child gets -1, so it can match the friendly test only
            // through its own id.
            int mindId = soldier.Children.OfType<HumanAiTask>().FirstOrDefault()?.Id ?? -1;
            // Matches the soldier id and the mind id against fixed ranges and values.
            bool friendly = soldier.Id is >= 400 and <= 405 or 428 || mindId is >= 540 and <= 544 or >= 1234 and <= 1238 || soldier.Id == 666;
            if (!friendly && !dumpGateDetail)
            {
                continue;
            }
            Igi1HumanAi brain = entry.Value;
            string label = friendly ? "friendly" : "guard";
            string route = brain.Route is null
                ? "-"
                : $"path {brain.Route.Path.Id} cmd={brain.Route.Current?.Kind}";
            string lastActions = brain.LastActions.Count == 0
                ? "none"
                : string.Join(",", brain.LastActions.Select(a => a.Name.Split('_')[^1] + "(" + string.Join(",", a.Arguments) + ") "));
            // Casts codes 0 to 23 to AiEvent and keeps only those with pending events, written as
            // name x count; a code with no named member prints as a number.
            string pending = string.Join(",", Enumerable.Range(0, 24).Select(i => (AiEvent)i)
                .Where(t => brain.Events.PendingCount(t) > 0)
                .Select(t => $"{t}x{brain.Events.PendingCount(t)}"));
            string lastEvent = brain.LastDispatchedEvent?.ToString() ?? "-";
            // The height is sampled at the view's position, not at the brain's position.
            double ground = _context.SnapToGround(entry.Key.Position.X, entry.Key.Position.Y, entry.Key.Position.Z);
            // Height above the snapped ground, converted to metres at 4096 units per metre, as in
            // the other conversions here.
            double gap = (entry.Key.Position.Z - ground) / 4096.0;
            _context.Logger.Debug(TraceLogCategory, $"{label} soldier {soldier.Id} mind {mindId} {brain.Activity} {route} " +
                $"evt={lastEvent} last={lastActions} pending=[{pending}] lastTick={brain.LastTick} " +
                $"anim={entry.Key.CurrentAnimation} rm={Math.Abs(entry.Key.RootMotion().Y):0.0} " +
                $"pos=({entry.Key.Position.X / 4096.0:0.0},{entry.Key.Position.Y / 4096.0:0.0}) " +
                $"bpos=({brain.Position.X / 4096.0:0.0},{brain.Position.Y / 4096.0:0.0}) cur={brain.CurrentNode} dest={brain.DestinationNode} " +
                $"target={brain.Target?.Target ?? "-"} " +
                $"ground={ground / 4096.0:0.00} gap={gap:0.000}m " +
                $"fwd={brain.LastSteeringForward:0.0} rmT={brain.LastAdvanceRm:0.0} st={brain.LastSteeringOutcome} " +
                $"moved={(brain.LastMovedTo is { } m ? $"({m.X / 4096.0:0.0},{m.Y / 4096.0:0.0})" : "-")} facing={brain.LastFacingDeg:0.0} " +
                $"wp={(brain.DebugWaypoint is { } w ? $"{w.X / 4096.0:0.000},{w.Y / 4096.0:0.000}" : "-")}");
            // Where every other guard is relative to this one: the gate swap
            // hypothesis predicts the nun lands right on a guard's spot.
            foreach (KeyValuePair<SoldierView, Igi1HumanAi> other in _context.Brains)
            {
                // Reference comparison skips the brain being traced.
                if (ReferenceEquals(other.Value, brain))
                {
                    continue;
                }
                double dx = other.Value.Position.X - brain.Position.X;
                double dy = other.Value.Position.Y - brain.Position.Y;
                // Uses horizontal distance only; for example dx = 8192, dy = 0 gives 2.0 m, which
                // is under the 3 m threshold and so is logged.
                double metres = Math.Sqrt(dx * dx + dy * dy) / 4096.0;
                if (metres < 3.0)
                {
                    _context.Logger.Debug(TraceLogCategory, $"{label}   near s{soldier.Id}: s{other.Key.Soldier.Id} " +
                        $"m{other.Key.Soldier.Children.OfType<HumanAiTask>().FirstOrDefault()?.Id} " +
                        $"{metres:0.000} m {other.Value.Activity}");
                }
            }
        }
        }
    }

    public void ReportGunner(Igi1HumanAi brain, ScriptVarRegistry? scriptVariables)
    {
        string state = $"runtime={brain.RuntimeId} gunnerId={brain.GunnerId} " +
                       $"mounted={(brain.IsMounted ? "true" : "false")} " +
                       $"task={brain.MountedGun?.TaskId.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"} " +
                       $"activity={brain.Activity}";
        // Logs the first time a runtime id is seen, and again whenever any field in the state text
        // differs from the last logged one.
        if (!_lastGunnerRuntimeReports.TryGetValue(brain.RuntimeId, out string? previous) || previous != state)
        {
            _lastGunnerRuntimeReports[brain.RuntimeId] = state;
            _context.Logger.Information("Soldier.Gunner",
                state);
        }
        // Default value so TryRead has an out target; with a null registry the conditional gives
        // null, which is not true, so "missing" is logged.
        QvmValue value = default;
        // Uses the same 300-tick phase as Heartbeat, so both appear on ticks 1, 301 and so on.
        if (_context.TickCount % 300 == 1)
        {
            string timer1608 = scriptVariables?.TryRead("LevelTimer_1608.nTick", out value) == true
                ? value.ToString()
                : "missing";
            string lastEventText = brain.LastDispatchedEvent?.ToString() ?? "-";
            _context.Logger.Information("Soldier.Gunner",
                $"diagnostic runtime={brain.RuntimeId} lastEvent={lastEventText} " +
                $"timer1608={timer1608}");
        }
    }

    public void ReportDrained(Igi1HumanAi brain)
    {
        // A single timestamp throttles every brain, so there is at most one drain line per 30
        // ticks across all soldiers; drains from other brains within that window are not logged.
        if (_context.TickCount - _lastDrainLogTick < 30)
        {
            return;
        }

        // Log only when something was actually consumed this tick.
        int shot = brain.Events.DrainedCount(AiEvent.Gunshot);
        int miss = brain.Events.DrainedCount(AiEvent.GunshotMiss);
        int impact = brain.Events.DrainedCount(AiEvent.GroundImpact);
        int explosion = brain.Events.DrainedCount(AiEvent.Explosion);
        int grenade = brain.Events.DrainedCount(AiEvent.GrenadeThrown);
        int landing = brain.Events.DrainedCount(AiEvent.GrenadeLand);
        int flash = brain.Events.DrainedCount(AiEvent.Flashbang);
        int walk = brain.Events.DrainedCount(AiEvent.Walk);
        int health = brain.Events.DrainedCount(AiEvent.TakingDamage);
        if (shot + miss + impact + explosion + grenade + landing + flash + walk + health == 0)
        {
            return;
        }

        // Updated only when a line is written, so a brain with nothing drained does not hold off
        // the next one.
        _lastDrainLogTick = _context.TickCount;
        _context.Logger.Information("Soldier.Flow",
            $"#{brain.RuntimeId} drained gunshot={shot} miss={miss} explosion={explosion} " +
            $"grenadeThrown={grenade} grenadeLand={landing} flashbang={flash} " +
            $"impact={impact} walk={walk} dmg={health} act={brain.Activity}");
    }

    public void LogAiSummary()
    {
        var activities = new Dictionary<string, int>();
        var pathUse = new Dictionary<int, int>();
        int walking = 0, usingPaths = 0;

        foreach (Igi1HumanAi brain in _context.Brains.Values)
        {
            string key = brain.Activity.ToString();
            activities[key] = activities.GetValueOrDefault(key) + 1;

            if (brain.Route is { } route)
            {
                usingPaths++;
                pathUse[route.Path.Id] = pathUse.GetValueOrDefault(route.Path.Id) + 1;
                // A brain counts as walking only if it is on a route and its current command is a
                // movement kind.
                if (route.Current is { } command && command.Kind.IsMovement())
                {
                    walking++;
                }
            }
        }

        _context.Logger.Information("Soldier", $"AI: {_context.Brains.Count} brain(s); " +
            $"{usingPaths} on a patrol path; {walking} on a movement command.");
        foreach ((string activity, int count) in activities.OrderByDescending(p => p.Value))
        {
            _context.Logger.Information("Soldier", $"AI:   activity {activity}: {count}");
        }
        // Path ids appear once each, in ascending order.
        _context.Logger.Information("Soldier", $"AI: patrol paths in use: " +
            $"{string.Join(", ", pathUse.Keys.Order())}");

        // Walk-speed calibration: the mean per-tick displacement of walking soldiers,
        // against the retail measurement of 160-185 units per tick.
        if (TravelSamples > 0)
        {
            // Speed assumes 30 ticks per second: 170 u/tick × 30 / 4096 ≈ 1.25 m/s.
            double mean = TravelTotal / TravelSamples;
            _context.Logger.Information("Soldier", $"AI: walk step over {TravelSamples} sample(s): " +
                $"mean {mean:F1} u/tick " +
                $"({mean * 30.0 / 4096.0:F2} m/s), max {TravelMax:F1} u/tick. " +
                $"Retail measures 160-185 u/tick (about 1.28 m/s).");
        }
    }

    /// <summary>
    /// Reports the combat posture: how many soldiers currently see the player and how
    /// many rounds the soldiers fired. Logged when it changes, so combat is visible
    /// without reporting every quiet tick.
    /// </summary>
    public void ReportCombat(int roundsFired)
    {
        int sighted = 0, engaging = 0, advancing = 0;
        foreach (Igi1HumanAi brain in _context.Brains.Values)
        {
            if (brain.SeesEnemy)
            {
                sighted++;
            }
            if (brain.Activity == AiSoldierActivity.Engaging)
            {
                engaging++;
            }
            if (brain.IsMovingInCombat)
            {
                advancing++;
            }
        }

        // Quiet ticks return before the change check, so if combat resumes with exactly the same
        // counts, the report is not logged again.
        if (sighted == 0 && engaging == 0 && roundsFired == 0)
        {
            return;
        }

        // A periodic per-soldier combat breakdown when anyone is engaging, so the arrival
        // path can be followed through the log rather than only the changed-state line.
        if (engaging > 0 && _context.TickCount - _lastCombatDetailTick >= 60)
        {
            // Engaging detail is written at most once per 60 ticks, and only while at least one
            // soldier is engaging.
            _lastCombatDetailTick = _context.TickCount;
            foreach (Igi1HumanAi brain in _context.Brains.Values)
            {
                if (brain.Activity == AiSoldierActivity.Engaging)
                {
                    _context.Logger.Information("Soldier.Flow", $"#{brain.RuntimeId} " +
                        $"{brain.DescribeCombat()}");
                }
            }
        }

        string report = $"{sighted} soldier(s) see the player, {engaging} engaging, " +
                        $"{advancing} chasing, {roundsFired} round(s) fired.";
        // Compares the whole text, so a change in any one count causes a new line.
        if (report == _lastCombatReport)
        {
            return;
        }
        _lastCombatReport = report;
        _context.Logger.Information("Soldier", $"AI: {report}");
    }

    public void ReportChannels(Igi1HumanAi brain)
    {
        foreach (AiChannelWrite write in brain.ChannelWrites)
        {
            // The value is rounded to two decimals in the key, so changes smaller than that are
            // not logged again; each type, channel, slot and value combination is logged once.
            string key = $"channel type={(int)brain.Type} channel={(int)write.Channel} " +
                         $"-> slot {write.Slot} value={write.Value:0.00}";
            if (_reportedChannels.Add(key))
            {
                _context.Logger.Information("Soldier.Combat", key);
            }
        }
    }
}
