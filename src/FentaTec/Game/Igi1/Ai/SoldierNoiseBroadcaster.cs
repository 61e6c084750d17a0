/*
 * Turns game noises into AI events and sends them to every listening human, both this level's and
 * those of joined levels. Each Notify method wraps a per-listener decision in an Igi1Noise, packs
 * it with a type, team, filter flags, radius and position into a HumanAiEvent, and hands it to
 * HumanAiEvents.Send. Deliver is the receiving side. It looks up the task's view and brain in the
 * shared SoldierContext, runs the wrapped decision and counts the listeners that heard. Events
 * that carry no Igi1Noise are decoded from their type and filter flags instead. ReportNoise then
 * logs how many heard, at most once every 30 ticks.
 */
using System;
using System.Globalization;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Game.Ai;
using FentaTec.Game.World;
using FentaTec.Game.Igi1.Player;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;

namespace FentaTec.Game.Igi1.Ai;

// Noise fan-out: gunshots, explosions and footsteps reach hearing soldiers
// through their brains.
internal sealed class SoldierNoiseBroadcaster
{
    private const AiEventFilter HumanNoiseFilter = AiEventFilter.InRange
        | AiEventFilter.SubjectIsHuman | AiEventFilter.OtherSide;

    private readonly SoldierContext _context;
    /// <summary>
    /// Starting at -100 lets the first report through: at tick 0 the gap is 100, which passes the
    /// 30-tick throttle.
    /// </summary>
    private int _lastNoiseLogTick = -100;
    /// <summary>
    /// When this list is empty, Broadcast falls back to the soldier of every view that has a brain.
    /// </summary>
    public System.Collections.Generic.List<IHumanAiEventTarget> Humans { get; } = new();

    // The levels joined into this one: their humans hear the same noise.
    public LevelJoiners? Joined { get; set; }

    public SoldierNoiseBroadcaster(SoldierContext context) => _context = context;

    // A silenced round carries 1 m, an open one 30 m.
    public void NotifyGunshot(Vector3d origin, bool silenced,
        SoldierView? except = null) =>
        NotifyGunshot(origin, silenced
            ? 4096
            : 122880, except);

    // The noise radius is the weapon's own; `line` carries the round's direction.
    public void NotifyGunshot(Vector3d origin, double range,
        SoldierView? except = null, Vector3f line = default)
    {
        // The lambda runs once per delivered listener, and Deliver adds one to Heard each time it
        // returns true.
        var noise = new Igi1Noise((view, brain) =>
        {
            // Soldiers whose task is not active never hear anything; every Notify method starts
            // with this check.
            if (!ConditionalContainerGate.IsTaskActive(view.Soldier))
                return false;
            // The shooter does not hear his own shot.
            if (except is not null && brain == _context.Brains.GetValueOrDefault(except))
                return false;

            // With no shooter, the shot is taken as the player's: his team decides the friendly
            // flag passed to HearGunshot, and the entry falls back to -1.
            var team = except?.Soldier.Team ?? _context.PlayerTeam;
            var entry = except?.Soldier.Id ?? -1;
            return brain.HearGunshot(origin, range,
                team == view.Soldier.Team, entry);
        });
        // The event's source task is the shooter's soldier, or the player's task when no shooter
        // is given.
        Broadcast(noise, AiEvent.Gunshot, except?.Soldier.Team ?? _context.PlayerTeam,
            AiEventFilter.InRange | AiEventFilter.SubjectIsHuman | AiEventFilter.OtherSide, range,
            origin, except?.Soldier ?? (HumanTask)_context.PlayerTask, line);
        // Heard holds only what Deliver has counted on this noise by the time Broadcast returns.
        ReportNoise("gunshot", noise.Heard, range);
    }

    // An explosion is heard by everyone within its radius.
    public void NotifyExplosion(Vector3d origin,
        double rangeUnits = 40960d)
    {
        // Explosions have no team and no subject filter, so both sides receive them.
        var noise = new Igi1Noise((view, brain) => ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveExplosion(origin, rangeUnits));
        Broadcast(noise, AiEvent.Explosion, -1,
            AiEventFilter.InRange, rangeUnits,
            origin, null);
        ReportNoise("explosion", noise.Heard, rangeUnits);
    }

    // A round hitting the ground is heard by soldiers near the impact point.
    public void NotifyGroundImpact(Vector3d impact, Vector3d shooterPosition,
        double radiusInUnits = 20480d,
        Vector3f flight = default)
    {
        var noise = new Igi1Noise((view, brain) => ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveGroundImpact(impact, shooterPosition, radiusInUnits));
        // Ground impacts are attributed to the player's team and task, whatever the shooter
        // position passed in.
        Broadcast(noise, AiEvent.GroundImpact, _context.PlayerTeam,
            AiEventFilter.InRange | AiEventFilter.SubjectIsHuman | AiEventFilter.OtherSide,
            radiusInUnits, impact, _context.PlayerTask, flight);
        ReportNoise("impact", noise.Heard, radiusInUnits);
    }

    /// <summary>
    /// The walker's position becomes the noise source, while the step is where the noise is placed.
    /// </summary>
    public void NotifyWalk(Vector3d step, Vector3d walkerPosition, double radiusUnits) =>
        NotifyHumanNoise(AiEvent.Walk, step, walkerPosition, radiusUnits);

    // The one broadcast every move noise shares.
    public void NotifyHumanNoise(AiEvent type, Vector3d position, Vector3d source,
        double radiusUnits = 20480d)
    {
        var noise = new Igi1Noise((view, brain) => ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveHumanNoise(type, position, source, radiusUnits));
        Broadcast(noise, type, _context.PlayerTeam,
            AiEventFilter.InRange | AiEventFilter.SubjectIsHuman | AiEventFilter.OtherSide,
            radiusUnits, position, _context.PlayerTask);
        // The log kind is the lower-cased event name, for example AiEvent.Walk gives "walk".
        ReportNoise(type.ToString().ToLowerInvariant(), noise.Heard, radiusUnits);
    }

    // A thrown grenade is noticed by the soldiers who see it.
    public void NotifyGrenadeThrown(Vector3d origin)
    {
        var noise = new Igi1Noise((view, brain) => ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveGrenadeThrown(origin));
        // The radius is -1 because only the InView flag applies. The 20480 passed to ReportNoise
        // (5 m) only affects the log text.
        Broadcast(noise, AiEvent.GrenadeThrown, -1,
            AiEventFilter.InView, -1,
            origin, null);
        ReportNoise("grenade-thrown", noise.Heard, 20480d);
    }

    // A landed grenade is heard within its radius.
    public void NotifyGrenadeLand(Vector3d origin,
        double radiusUnits = 20480d)
    {
        var noise = new Igi1Noise((view, brain) => ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveGrenadeLand(origin, radiusUnits));
        Broadcast(noise, AiEvent.GrenadeLand, -1,
            AiEventFilter.InRange, radiusUnits,
            origin, null);
        ReportNoise("grenade-land", noise.Heard, radiusUnits);
    }

    // A flash-bang is seen and heard within its radius.
    public void NotifyFlashbang(Vector3d origin,
        double radiusUnits = 40960d)
    {
        var noise = new Igi1Noise((view, brain) => ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveFlashbang(origin, radiusUnits));
        Broadcast(noise, AiEvent.Flashbang, -1,
            AiEventFilter.InView | AiEventFilter.InRange, radiusUnits,
            origin, null);
        ReportNoise("flashbang", noise.Heard, radiusUnits);
    }

    // A round passing close to a listener is heard as a near miss.
    // The shooter and the soldier the shot struck do not hear it.
    public void NotifyRoundPassed(Vector3d origin, Vector3d liveEnd,
        SoldierView shooter, SoldierView? struck)
    {
        // The shooter's Id and Position are read inside the lambda, so a null shooter is rejected
        // before any broadcast.
        ArgumentNullException.ThrowIfNull(shooter);
        int source = shooter.Soldier.Id;
        var noise = new Igi1Noise((view, brain) =>
            {
                if (!ConditionalContainerGate.IsTaskActive(view.Soldier) || view == shooter
                    || view == struck)
                    return false;
                // Side is judged against the shooter's team, not the player's as in the other
                // noises.
                bool otherSide = view.Soldier.Team != shooter.Soldier.Team;
                return brain.ReceiveGunshotMiss(origin, liveEnd, shooter.Position, otherSide, source);
            });
        // No type, flags or position are sent, so only the wrapped lambda decides who hears; 8192
        // in the report is 2 m, for the log only.
        Broadcast(noise);
        ReportNoise("near-miss", noise.Heard, 8192d);
    }

    public void NotifyGunshotMiss(Vector3d origin, Vector3d end,
        SoldierView? struck, Vector3d shooterPosition)
    {
        var noise = new Igi1Noise((view, brain) =>
            {
                if (!ConditionalContainerGate.IsTaskActive(view.Soldier))
                    return false;
                // Every active listener except the struck one hears the miss; with no struck
                // soldier, all of them do.
                return struck is null || struck != view
                    ? brain.ReceiveGunshotMiss(origin, end, shooterPosition) : false;
            });
        Broadcast(noise);
        ReportNoise("near-miss", noise.Heard, 8192d);
    }

    // Every soldier hears the same event through its own brain: this level's
    // humans, or every view's soldier when none are registered.
    private void Broadcast(Igi1Noise noise)
    {
        // Type and team are -1, flags and radius 0, and there is no position or source. Any
        // receiver other than Deliver's Igi1Noise branch has nothing to filter on.
        var aiEvent = new HumanAiEvent(-1, -1, 0, 0,
            null, null, null, noise);
        Broadcast(in aiEvent);
    }

    private void Broadcast(Igi1Noise noise, AiEvent type, int team, AiEventFilter filter,
        double radius, Vector3d position, FentaTec.Engine.Tasks.GameTask? source,
        Vector3f direction = default)
    {
        // The same task is passed as both subject and source, so SubjectIsHuman filters apply to
        // the source itself.
        var aiEvent = new HumanAiEvent((int)type, team, (int)filter, (float)radius,
            position, source, source, noise, direction);
        Broadcast(in aiEvent);
    }

    private void Broadcast(in HumanAiEvent aiEvent)
    {
        // Joined levels' humans are appended even when this level has none registered.
        var own = Humans.Count > 0
            ? Humans
            : _context.Brains.Keys.Select(static view => (IHumanAiEventTarget)view.Soldier);
        // This level's humans and those of the joined levels.
        HumanAiEvents.Send(own.Concat(Joined?.Humans ?? System.Array.Empty<IHumanAiEventTarget>()), in aiEvent);
    }

    // One task's AI event, translated to its soldier's brain.
    public void Deliver(HumanTask human, in HumanAiEvent aiEvent)
    {
        // Tasks without a view, and views without a brain, drop the event silently.
        if (!_context.ViewsByTask.TryGetValue(human, out var view)
            || !_context.Brains.TryGetValue(view, out var brain))
            return;
        // An Igi1Noise means this broadcaster raised the event, so the lambda has already applied
        // the side and activity rules and the flags are not read.
        if (aiEvent.Context is Igi1Noise igi1Noise)
        {
            if (igi1Noise.Hear(view, brain))
                igi1Noise.Heard++;
            return;
        }

        // Any other event is decoded from its type and flags.
        HearOtherGame(view, brain, in aiEvent);
    }

    // An event raised elsewhere, heard by type once its filter admits the listener.
    private static void HearOtherGame(SoldierView view, Igi1HumanAi brain,
        in HumanAiEvent aiEvent)
    {
        // Events without a position are ignored, since every brain call needs an origin.
        if (!ConditionalContainerGate.IsTaskActive(view.Soldier)
            || aiEvent.Position is not { } origin)
            return;

        var flags = (AiEventFilter)aiEvent.Flags;
        int team = view.Soldier.Team;
        // The event is dropped as soon as one flag fails. For example, with OtherSide set, an
        // event on team 2 is refused by a listener on team 2. SubjectAlive and SubjectDead only
        // reject human subjects, so a non-human subject passes both. Only these side and subject
        // flags are tested here.
        bool respected = !(flags.HasFlag(AiEventFilter.OtherSide) && aiEvent.Team == team
            || flags.HasFlag(AiEventFilter.SameSide) && aiEvent.Team != team
            || flags.HasFlag(AiEventFilter.SubjectIsHuman) && aiEvent.Subject is not IAiHuman
            || flags.HasFlag(AiEventFilter.SubjectAlive)
                && aiEvent.Subject is IAiHuman alive && alive.IsDead
            || flags.HasFlag(AiEventFilter.SubjectDead)
                && aiEvent.Subject is IAiHuman dead && !dead.IsDead);
        if (!respected)
            return;

        // Human noises are traced to the source human's position when there is one, otherwise to
        // the event origin.
        var source = aiEvent.Source is IAiHuman human ? human.Position : origin;
        // Types not listed below are ignored.
        switch ((AiEvent)aiEvent.Type)
        {
            case AiEvent.Gunshot:
                // A missing source gives -1 as the shooter id, matching NotifyGunshot's default.
                brain.HearGunshot(origin, aiEvent.Radius, aiEvent.Team == team,
                    aiEvent.Source?.Id ?? -1);
                break;
            case AiEvent.Explosion:
                brain.ReceiveExplosion(origin, aiEvent.Radius);
                break;
            case AiEvent.GrenadeThrown:
                brain.ReceiveGrenadeThrown(origin);
                break;
            case AiEvent.GrenadeLand:
                brain.ReceiveGrenadeLand(origin, aiEvent.Radius);
                break;
            case AiEvent.Flashbang:
                brain.ReceiveFlashbang(origin, aiEvent.Radius);
                break;
            case AiEvent.Walk:
            case AiEvent.GroundImpact:
            case AiEvent.Door:
            case AiEvent.Fence:
            case AiEvent.Ladder:
                brain.ReceiveHumanNoise((AiEvent)aiEvent.Type, origin, source, aiEvent.Radius);
                break;
        }
    }

    /// <summary>
    /// The wrapped decision is fixed at construction, and Heard is the only mutable state.
    /// </summary>
    private sealed class Igi1Noise(Func<SoldierView, Igi1HumanAi, bool> hear)
    {
        public int Heard { get; set; }
        public bool Hear(SoldierView view, Igi1HumanAi brain) => hear(view, brain);
    }

    public void ReportNoise(string kind, int heard, double radiusUnits)
    {
        // Nothing is logged when nobody heard, or when fewer than 30 ticks have passed since the
        // last logged noise.
        if (heard == 0 || _context.TickCount - _lastNoiseLogTick < 30)
            return;
        _lastNoiseLogTick = _context.TickCount;
        // Units are divided by 4096 per metre: a 20480 radius prints as "5.0 m".
        _context.Logger.Information("Soldier.Flow", string.Create(CultureInfo.InvariantCulture,
            $"noise {kind} heard by {heard} soldier(s) (radius {radiusUnits / 4096d:0.0} m)"));
    }
}
