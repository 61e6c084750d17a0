using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Igi1.Player;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.Ai;

/// <summary>
/// Fans the world's noise out to the participants that opted in through
/// <see cref="IHumanAiEventTarget"/>: a gunshot, an explosion's shockwave, a round
/// whistling past, a grenade or flash going off.
/// </summary>
internal sealed class SoldierNoiseBroadcaster
{
    private const AiEventFilter HumanNoiseFilter = AiEventFilter.InRange
        | AiEventFilter.SubjectIsHuman
        | AiEventFilter.OtherSide;

    private readonly SoldierContext _context;
    private int _lastNoiseLogTick;

    public SoldierNoiseBroadcaster(SoldierContext context)
    {
        _context = context;
        // Starting at -100 means the first heard noise always logs, since any tick from zero up is
        // at least 30 past it.
        _lastNoiseLogTick = -100;
        Humans = new List<IHumanAiEventTarget>();
    }

    public List<IHumanAiEventTarget> Humans { get; }

    public LevelJoiners? Joined { get; set; }

    /// <summary>
    /// A gunshot heard by the active soldiers within range. With
    /// <paramref name="silenced"/> the range drops to a whisper.
    /// </summary>
    public void NotifyGunshot(Vector3d origin, bool silenced, SoldierView? except = null)
    {
        // A silenced shot carries 4096 units against 122880 unsilenced, a thirtieth of the range:
        // 1.0 m against 30.0 m in the log's metres.
        NotifyGunshot(origin, silenced ? 4096.0 : 122880.0, except);
    }

    public void NotifyGunshot(
        Vector3d origin,
        double range,
        SoldierView? except = null,
        Vector3f line = default)
    {
        var noise = new Igi1Noise((view, brain) =>
        {
            if (!ConditionalContainerGate.IsTaskActive(view.Soldier))
            {
                return false;
            }

            // The shooter's own brain is skipped by reference, so a soldier never reacts to the
            // shot it fired itself.
            if (except is not null
                && _context.Brains.TryGetValue(except, out Igi1HumanAi? shooterBrain)
                && ReferenceEquals(shooterBrain, brain))
            {
                return false;
            }

            // With no shooter given the shot counts as the player's, so the player's team decides
            // who hears it as friendly.
            int shooterSide = except?.Soldier.Team ?? _context.PlayerTeam;
            int shooterId = except?.Soldier.Id ?? -1;
            return brain.HearGunshot(
                origin,
                range,
                shooterSide == view.Soldier.Team,
                shooterId);
        });
        Broadcast(
            noise: noise,
            type: AiEvent.Gunshot,
            team: except?.Soldier.Team ?? _context.PlayerTeam,
            filter: Igi1AiEventFilter.GunshotHearing,
            radius: range,
            position: origin,
            source: except?.Soldier ?? _context.PlayerTask,
            direction: line);
        ReportNoise("gunshot", noise.Heard, range);
    }

    /// <summary>
    /// An explosion's noise reaches every active soldier within range, regardless
    /// of side.
    /// </summary>
    public void NotifyExplosion(Vector3d origin, double rangeUnits = 40960.0)
    {
        var noise = new Igi1Noise((view, brain) =>
            ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveExplosion(origin, rangeUnits));
        Broadcast(
            noise,
            AiEvent.Explosion,
            -1,
            AiEventFilter.InRange,
            rangeUnits,
            origin);
        ReportNoise("explosion", noise.Heard, rangeUnits);
    }

    /// <summary>
    /// The noise of a round hitting the ground, heard by the soldiers of the other
    /// side within the radius.
    /// </summary>
    public void NotifyGroundImpact(
        Vector3d impact,
        Vector3d shooterPosition,
        double radiusInUnits = 20480.0,
        Vector3f flight = default)
    {
        var noise = new Igi1Noise((view, brain) =>
            ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveGroundImpact(impact, shooterPosition, radiusInUnits));
        Broadcast(
            noise,
            AiEvent.GroundImpact,
            _context.PlayerTeam,
            HumanNoiseFilter,
            radiusInUnits,
            impact,
            _context.PlayerTask,
            direction: flight);
        ReportNoise("impact", noise.Heard, radiusInUnits);
    }

    /// <summary>
    /// A footstep noise, heard by the soldiers of the other side within the radius.
    /// </summary>
    public void NotifyWalk(Vector3d step, Vector3d walkerPosition, double radiusUnits)
    {
        NotifyHumanNoise(AiEvent.Walk, step, walkerPosition, radiusUnits);
    }

    /// <summary>
    /// Propagates a human noise (a footstep, an impact, a slide) to the soldiers of
    /// the other side within the radius.
    /// </summary>
    public void NotifyHumanNoise(
        AiEvent type,
        Vector3d position,
        Vector3d source,
        double radiusUnits = 20480.0)
    {
        var noise = new Igi1Noise((view, brain) =>
            ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveHumanNoise(type, position, source, radiusUnits));
        Broadcast(noise, type, _context.PlayerTeam, HumanNoiseFilter, radiusUnits, position, _context.PlayerTask);
        ReportNoise(type.ToString().ToLowerInvariant(), noise.Heard, radiusUnits);
    }

    /// <summary>
    /// A thrown grenade, told to every active soldier in view of it.
    /// </summary>
    public void NotifyGrenadeThrown(Vector3d origin)
    {
        var noise = new Igi1Noise((view, brain) =>
            ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveGrenadeThrown(origin));
        // A radius of -1 with only the InView filter means distance plays no part for a thrown
        // grenade.
        Broadcast(noise, AiEvent.GrenadeThrown, -1, AiEventFilter.InView, -1, origin);
        // The grenade throw has no radius of its own, so 20480 is only the value shown in the log.
        ReportNoise("grenade-thrown", noise.Heard, 20480.0);
    }

    public void NotifyGrenadeLand(Vector3d origin, double radiusUnits = 20480.0)
    {
        var noise = new Igi1Noise((view, brain) =>
            ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveGrenadeLand(origin, radiusUnits));
        Broadcast(noise, AiEvent.GrenadeLand, -1, AiEventFilter.InRange, radiusUnits, origin);
        ReportNoise("grenade-land", noise.Heard, radiusUnits);
    }

    /// <summary>
    /// A flashbang, told to every active soldier in view and within range, no
    /// matter which side threw it.
    /// </summary>
    public void NotifyFlashbang(Vector3d origin, double radiusUnits = 40960.0)
    {
        var noise = new Igi1Noise((view, brain) =>
            ConditionalContainerGate.IsTaskActive(view.Soldier)
            && brain.ReceiveFlashbang(origin, radiusUnits));
        Broadcast(
            noise,
            AiEvent.Flashbang,
            -1,
            AiEventFilter.InView | AiEventFilter.InRange,
            radiusUnits,
            origin);
        ReportNoise("flashbang", noise.Heard, radiusUnits);
    }

    /// <summary>
    /// Another soldier's round passed from <paramref name="origin"/> to
    /// <paramref name="liveEnd"/>: every other active soldier, apart from the shooter
    /// and the one struck, is told of the near miss and whether the shooter is an enemy.
    /// </summary>
    public void NotifyRoundPassed(
        Vector3d origin,
        Vector3d liveEnd,
        SoldierView shooter,
        SoldierView? struck)
    {
        ArgumentNullException.ThrowIfNull(shooter);
        int source = shooter.Soldier.Id;
        var noise = new Igi1Noise((view, brain) =>
        {
            if (!ConditionalContainerGate.IsTaskActive(view.Soldier))
            {
                return false;
            }

            // The shooter and the soldier struck are excluded by reference, so neither counts as
            // hearing the near miss.
            if (ReferenceEquals(view, shooter) || ReferenceEquals(view, struck))
            {
                return false;
            }

            bool enemy = view.Soldier.Team != shooter.Soldier.Team;
            return brain.ReceiveGunshotMiss(origin, liveEnd, shooter.Position, enemy, source);
        });
        Broadcast(noise);
        // 8192 is only the logged radius; a near miss is not filtered by distance here.
        ReportNoise("near-miss", noise.Heard, 8192.0);
    }

    public void NotifyGunshotMiss(
        Vector3d origin,
        Vector3d end,
        SoldierView? struck,
        Vector3d shooterPosition)
    {
        var noise = new Igi1Noise((view, brain) =>
        {
            if (!ConditionalContainerGate.IsTaskActive(view.Soldier))
            {
                return false;
            }

            // Everyone but the struck soldier hears the miss; with no one struck every active
            // soldier does.
            return struck is null || !ReferenceEquals(struck, view)
                ? brain.ReceiveGunshotMiss(origin, end, shooterPosition)
                : false;
        });
        Broadcast(noise);
        ReportNoise("near-miss", noise.Heard, 8192.0);
    }

    /// <summary>
    /// Hands a broadcast to a named-event human. Soldier noise carries its own
    /// delegate (<see cref="Igi1Noise"/>); any other event is checked against its
    /// filter and dispatched by its <see cref="AiEvent"/> type.
    /// </summary>
    public void Deliver(HumanTask human, in HumanAiEvent aiEvent)
    {
        if (!_context.ViewsByTask.TryGetValue(human, out SoldierView? view)
            || !_context.Brains.TryGetValue(view, out Igi1HumanAi? brain))
        {
            return;
        }

        // Noise raised here carries its own hearing rule, so the event's filter flags are not
        // checked for it; only a soldier whose delegate returns true adds to Heard.
        if (aiEvent.Context is Igi1Noise noise)
        {
            if (noise.Hear(view, brain))
            {
                noise.Heard++;
            }

            return;
        }

        HearOtherGame(view, brain, in aiEvent);
    }

    /// <summary>
    /// Logs a resolved noise with the number of soldiers it reached, at most one
    /// line per 30 ticks so a burst of gunfire still shows activity without
    /// flooding the log. Skips a noise <paramref name="heard"/> by no one.
    /// </summary>
    public void ReportNoise(string kind, int heard, double radiusUnits)
    {
        // Heard is counted synchronously inside Send, so it is final by the time ReportNoise is
        // called.
        if (heard == 0 || _context.TickCount - _lastNoiseLogTick < 30)
        {
            return;
        }

        _lastNoiseLogTick = _context.TickCount;
        _context.Logger.Information(
            "Soldier.Flow",
            FormattableString.Invariant(
                $"noise {kind} heard by {heard} soldier(s) (radius {radiusUnits / 4096.0:0.0} m)"));
    }

    private sealed class Igi1Noise(Func<SoldierView, Igi1HumanAi, bool> hear)
    {
        public int Heard { get; set; }

        public bool Hear(SoldierView view, Igi1HumanAi brain)
        {
            return hear(view, brain);
        }
    }

    private void Broadcast(Igi1Noise noise)
    {
        // A near miss carries no type, team, filter, radius or position; each soldier's own
        // delegate does all the filtering.
        HumanAiEvent aiEvent = new(-1, -1, 0, 0.0f, null, null, null, noise);
        Broadcast(noise, in aiEvent);
    }

    private void Broadcast(
        Igi1Noise noise,
        AiEvent type,
        int team,
        AiEventFilter filter,
        double radius,
        Vector3d position,
        GameTask? source = null,
        Vector3f direction = default)
    {
        HumanAiEvent aiEvent = new(
            (int)type,
            team,
            (int)filter,
            (float)radius,
            position,
            source,
            source,
            noise,
            direction);
        Broadcast(noise, in aiEvent);
    }

    private void Broadcast(Igi1Noise noise, in HumanAiEvent aiEvent)
    {
        // When no human opted in, every soldier with a brain receives the event instead, so noise
        // still reaches soldiers before any registration.
        IEnumerable<IHumanAiEventTarget> humans = Humans.Count > 0
            ? Humans
            : _context.Brains.Keys.Select(static view => view.Soldier);
        // Joined humans are always appended, also when Humans is empty, so they hear every
        // broadcast.
        HumanAiEvents.Send(humans.Concat(Joined?.Humans ?? Array.Empty<IHumanAiEventTarget>()), in aiEvent);
    }

    private static void HearOtherGame(SoldierView view, Igi1HumanAi brain, in HumanAiEvent aiEvent)
    {
        // Events without a position are dropped because every case below needs the feet position.
        if (!ConditionalContainerGate.IsTaskActive(view.Soldier)
            || aiEvent.Position is not { } feet)
        {
            return;
        }

        AiEventFilter filter = (AiEventFilter)aiEvent.Flags;
        int side = view.Soldier.Team;
        var human = aiEvent.Subject as IAiHuman;
        // Each filter flag rejects on its own; a flag with no matching rule here is ignored.
        if ((filter.HasFlag(AiEventFilter.OtherSide) && aiEvent.Team == side)
            || (filter.HasFlag(AiEventFilter.SameSide) && aiEvent.Team != side)
            || (filter.HasFlag(AiEventFilter.SubjectIsHuman) && human is null)
            || (filter.HasFlag(AiEventFilter.SubjectAlive) && human is { IsDead: true })
            || (filter.HasFlag(AiEventFilter.SubjectDead) && human is { IsDead: false }))
        {
            return;
        }

        // Human noises are heard relative to the subject's position when the source is a human,
        // else to where the noise was made.
        Vector3d hearingOrigin = (aiEvent.Source as IAiHuman)?.Position ?? feet;
        // Event types without a case are ignored.
        switch ((AiEvent)aiEvent.Type)
        {
            case AiEvent.Gunshot:
                brain.HearGunshot(
                    feet,
                    aiEvent.Radius,
                    aiEvent.Team == side,
                    aiEvent.Source?.Id ?? -1);
                break;
            case AiEvent.Explosion:
                brain.ReceiveExplosion(feet, aiEvent.Radius);
                break;
            case AiEvent.GrenadeThrown:
                brain.ReceiveGrenadeThrown(feet);
                break;
            case AiEvent.GrenadeLand:
                brain.ReceiveGrenadeLand(feet, aiEvent.Radius);
                break;
            case AiEvent.Flashbang:
                brain.ReceiveFlashbang(feet, aiEvent.Radius);
                break;
            case AiEvent.Walk or AiEvent.GroundImpact or AiEvent.Slide or AiEvent.HumanImpact or AiEvent.DragStart:
                brain.ReceiveHumanNoise(
                    (AiEvent)aiEvent.Type,
                    feet,
                    hearingOrigin,
                    aiEvent.Radius);
                break;
        }
    }
}
