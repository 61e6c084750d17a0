using System;
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// Guard combat, the ground-level aim state machine.
///
///   FireLoop: Stand ──(spot)──► Fire ──(out of rounds)──► Stand
///                      │          ▲
///                      └──► Reload ┘
///
/// One instance drives exactly one record. It says where the gun points and whether it
/// fires; locomotion keeps driving movement around it.
///
/// The burst arithmetic is the pure <see cref="AiCombatBurst"/>. This class owns what the
/// running task keeps between those bursts: The consecutive-miss counter, the committed
/// aim that creeps toward the target, and the timing counters between shots.
/// </summary>
public sealed class AiGuardCombat
{
    /// <summary>
    /// About two degrees expressed in radians.
    /// </summary>
    public const double AimToleranceRadians = 0.034906585;

    private readonly AiCombatParameters _parameters;
    private readonly Func<double> _random;

    private int _missTicks;        // consecutive ticks without a clear shot
    private int _roundsLeft;       // rounds still expected this burst
    private int _ammoLastTick;     // so a changed value means a shot
    private int _shotDelayTicks;   // ticks to wait before the next pull
    private bool _reloadThroughInput; // alternates the two reloads; starts on the direct restock
    private bool _firstFire;          // halves the angular scatter of the next burst only

    // The gun commits to where it points once per burst and then creeps toward the
    // target, so the beam lags fast movement; the committed position is the tracked aim.
    private Vector3d _trackedAim;
    private Vector3d _targetThisTick;

    /// <summary>
    /// Rocket states: -1 before any rocket decision, 0 after a burst started, 1 while reloading an
    /// empty launcher, 2 after a stance toggle.
    /// </summary>
    private int _rpgState = -1;

    /// <summary>
    /// Whether the standing path draws one random value each Stand tick before it decides
    /// to fire.
    /// </summary>
    public bool DrawsStandDelay { get; init; } = true;

    public AiGuardCombat(AiCombatParameters parameters, Func<double> random)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(random);
        _parameters = parameters;
        _random = random;
    }

    public AiCombatPhase Phase { get; private set; }
    public int MissTicks => _missTicks;
    public int RoundsLeftInBurst => _roundsLeft;
    public int BurstsFired { get; private set; }
    public Vector3d TrackedAim => _trackedAim;
    public int ShotDelayTicks => _shotDelayTicks;

    /// <summary>
    /// Starts the combat rule afresh: standing, no misses, no burst, and the next burst
    /// fired with halved scatter.
    /// </summary>
    public void Begin(bool crouched = false)
    {
        RpgKneeling = crouched;
        _rpgState = -1;
        Phase = AiCombatPhase.Stand;
        _missTicks = 0;
        _roundsLeft = 0;
        _shotDelayTicks = 0;
        BurstsFired = 0;
        _firstFire = true;
    }

    /// <summary>
    /// Gives up whatever a child behaviour started without leaving the guard's own standing
    /// state, so the guard can look at the current target again.
    /// </summary>
    public void CancelChild()
    {
        Phase = AiCombatPhase.Stand;
        _roundsLeft = 0;
        _shotDelayTicks = 0;
    }

    public void Cancel()
    {
        // Unlike CancelChild, this stops the rule for good: every later update returns Ended until
        // Begin is called.
        Phase = AiCombatPhase.Ended;
        _roundsLeft = 0;
        _shotDelayTicks = 0;
        Aimed = false;
    }

    /// <summary>True until the guard's first burst started through <see cref="Update"/> or
    /// <see cref="UpdateMounted"/>; that burst's scatter is halved.</summary>
    public bool FirstFirePending => _firstFire;

    /// <param name="primaryViewLengthInUnits">The loadout's primary-view length — the minimum
    /// distance at which the gun's full angular accuracy applies.</param>
    public AiCombatCommand Update(in AiCombatSense sense, bool standing, double primaryViewLengthInUnits,
        bool? reloadPose = null, bool togglesReload = true)
    {
        if (Phase == AiCombatPhase.Ended)
        {
            return new AiCombatCommand { Ended = true };
        }

        _targetThisTick = sense.TargetPosition;

        // The consecutive-miss count resets every tick and only rebuilds while the target
        // stays off.
        int missTicks = _missTicks;
        _missTicks = 0;

        if (!sense.HasDetectionSlot)
        {
            return End();
        }

        if (Phase == AiCombatPhase.Fire)
        {
            return Firing(sense: sense);
        }

        if (Phase == AiCombatPhase.Reload)
        {
            // The reload finishes in the given pose; without one, the standing flag decides.
            return Reloading(sense: sense, reloadPose ?? standing, togglesReload: togglesReload);
        }

        // A guard that is not standing neither aims nor fires until it stops again.
        if (!standing)
        {
            // The returned default command carries no aim, so the orchestrator leaves the aim
            // untouched.
            return new AiCombatCommand();
        }

        if (!sense.Visible)
        {
            _missTicks = missTicks + 1;
            // The timeout is exceeded only after TargetingTimeoutTicks + 1 consecutive unseen
            // ticks, since the check is strictly greater.
            if (_missTicks > _parameters.TargetingTimeoutTicks)
            {
                return End();
            }

            if (!sense.InCone)
            {
                // Outside the cone the rule turns toward the target instead of pointing the gun.
                return new AiCombatCommand { Aim = AiAimMode.None, TurnTo = _targetThisTick };
            }
        }

        if (sense.AmmoInClip <= 0)
        {
            Phase = AiCombatPhase.Reload;
            return new AiCombatCommand { Aim = AiAimMode.Reloading };
        }

        // The draw is taken only to consume one random value, keeping the sequence of later draws
        // in step; its result is discarded.
        if (DrawsStandDelay)
        {
            _random();
        }

        if (!sense.Visible)
        {
            return new AiCombatCommand { Aim = AiAimMode.None };
        }

        // Four or more guards already aiming at the target make this one hold off without starting
        // a burst.
        if (sense.AimersOnTarget >= 4)
        {
            return new AiCombatCommand { Aim = AiAimMode.Crowded };
        }

        return StartBurst(sense: sense, primaryViewLengthInUnits: primaryViewLengthInUnits);
    }

    /// <summary>
    /// Starts a burst for a scripted Fire command at once, without the standing gates and
    /// without halved scatter. The caller repeats FireScriptedBurst while the command is
    /// still running.
    /// </summary>
    public AiCombatBurst StartScriptedBurst(in AiCombatSense sense, double primaryViewLengthInUnits)
    {
        _targetThisTick = sense.TargetPosition;
        // The scripted start always produces a burst, which the non-null assertion relies on.
        return StartBurst(sense, primaryViewLengthInUnits, AiAimMode.None, halveAccuracy: false)
            .StartedBurst!.Value;
    }

    public AiCombatCommand FireScriptedBurst(in AiCombatSense sense, out bool done)
    {
        _targetThisTick = sense.TargetPosition;
        var command = Phase == AiCombatPhase.Fire ? Firing(sense) : default;
        // Any phase other than Fire ends the burst.
        done = Phase != AiCombatPhase.Fire;
        return command;
    }

    private AiCombatCommand StartBurst(in AiCombatSense sense, double primaryViewLengthInUnits,
        AiAimMode aim = AiAimMode.Aiming, bool? halveAccuracy = null)
    {
        var burst = AiCombatBurst.Begin(
            _parameters, sense.Category, sense.ClipSize, sense.BurstSize,
            sense.DistanceToTargetInUnits, primaryViewLengthInUnits, _random(),
            halveAccuracy ?? _firstFire);

        // Only the standing and mounted paths pass no explicit choice, so only they use up the
        // halved first-burst scatter; scripted and rocket bursts leave it pending.
        if (!halveAccuracy.HasValue)
        {
            _firstFire = false;
        }

        _roundsLeft = burst.Rounds;
        _ammoLastTick = sense.AmmoInClip;
        _shotDelayTicks = 0;
        // Each new burst commits to the target's position at its start, from where the aim creeps.
        _trackedAim = _targetThisTick;
        Phase = AiCombatPhase.Fire;

        return new AiCombatCommand
        {
            Aim = aim == AiAimMode.None ? null : aim,
            StartedBurst = burst
        };
    }

    /// <summary>Whether the rocket launcher guard kneels. Between bursts, two in five draws
    /// toggle it; an empty launcher kneels to reload.</summary>
    public bool RpgKneeling { get; private set; }

    public AiCombatCommand UpdateRpg(in AiCombatSense sense, bool inStance, double primaryViewLengthInUnits)
    {
        if (Phase == AiCombatPhase.Ended)
        {
            return new AiCombatCommand { Ended = true };
        }

        _targetThisTick = sense.TargetPosition;
        int missTicks = _missTicks;
        _missTicks = 0;

        if (!sense.HasDetectionSlot)
        {
            return End();
        }

        if (Phase == AiCombatPhase.Fire)
        {
            return Firing(sense);
        }

        if (Phase == AiCombatPhase.Reload)
        {
            return Reloading(sense, inStance, togglesReload: true);
        }

        // While the character is neither kneeling nor standing, the approach walk is
        // untouched by the aim rule.
        if (!inStance)
        {
            return new AiCombatCommand();
        }

        if (!sense.Visible)
        {
            _missTicks = missTicks + 1;
            if (_missTicks > _parameters.TargetingTimeoutTicks)
            {
                return End();
            }

            if (!sense.InCone)
            {
                return new AiCombatCommand { TurnTo = _targetThisTick };
            }
        }

        // The rocket state 1 marks a reload already begun, so an empty launcher enters this branch
        // only once until a burst resets the state to 0.
        if (sense.AmmoInClip <= 0 && _rpgState != 1)
        {
            // An empty launcher kneels and reloads.
            RpgKneeling = true;
            _rpgState = 1;
            Phase = AiCombatPhase.Reload;
            // The reload is evaluated as not standing, so it cannot complete on this same tick and
            // always returns reload commands first.
            return Reloading(sense, false, togglesReload: true);
        }

        // Only after a burst (state 0) is a toggle possible, with odds of 0.4; the toggle sets
        // state 2 so the next Stand tick cannot toggle again.
        if (_rpgState == 0 && _random() < 0.40000001)
        {
            // Toggle between stand and kneel.
            RpgKneeling = !RpgKneeling;
            _rpgState = 2;
            return new AiCombatCommand();
        }

        if (!sense.Visible)
        {
            // A target the cone still covers but that is not seen waits a tick.
            return new AiCombatCommand();
        }

        // The empty-clip branch no longer blocks further bursts once a burst starts here.
        _rpgState = 0;
        return StartBurst(sense, primaryViewLengthInUnits, AiAimMode.None, halveAccuracy: false);
    }

    /// <summary>
    /// One tick of a mounted gun guard. Visibility is checked every tick: a lost target
    /// drops any running burst and faces the gun's own position until the detection
    /// timeout ends the rule. A finished burst lets the next one start on the same update.
    /// </summary>
    public AiCombatCommand UpdateMounted(in AiCombatSense sense, Vector3d recordPosition,
        double primaryViewLengthInUnits)
    {
        if (Phase == AiCombatPhase.Ended)
        {
            return new AiCombatCommand { Ended = true };
        }

        _targetThisTick = sense.TargetPosition;

        int missTicks = _missTicks;
        _missTicks = 0;

        if (!sense.HasDetectionSlot)
        {
            return End();
        }

        if (!sense.Visible)
        {
            _missTicks = missTicks + 1;
            if (_missTicks > _parameters.TargetingTimeoutTicks)
            {
                return End();
            }

            // Losing sight drops any running burst but keeps the miss count, so the mounted gun
            // keeps turning to its own position until the timeout.
            CancelChild();
            return new AiCombatCommand { Aim = AiAimMode.None, TurnTo = recordPosition };
        }

        if (Phase == AiCombatPhase.Fire)
        {
            var command = Firing(sense);
            if (Phase == AiCombatPhase.Fire)
            {
                return command;
            }

            // The burst ended: fall through so the next one can start on the same update.
        }

        if (sense.AimersOnTarget >= 4)
        {
            return new AiCombatCommand { Aim = AiAimMode.Crowded };
        }

        return StartBurst(sense, primaryViewLengthInUnits);
    }

    // The orchestrator reports once per tick whether the gun is on target; Firing holds the
    // trigger until it is.
    public void ReportAimed(bool aimed)
    {
        Aimed = aimed;
    }
    public bool Aimed { get; private set; }

    private AiCombatCommand Firing(in AiCombatSense sense)
    {
        // The committed aim creeps toward the target by the aim precision each tick, so the
        // beam lags fast movement instead of following the target's live position.
        var step = new Vector3d(
            _targetThisTick.X - _trackedAim.X,
            _targetThisTick.Y - _trackedAim.Y,
            _targetThisTick.Z - _trackedAim.Z);
        if (step.X != 0.0 || step.Y != 0.0 || step.Z != 0.0)
        {
            _trackedAim = new Vector3d(
                _trackedAim.X + step.X * _parameters.AimPrecision,
                _trackedAim.Y + step.Y * _parameters.AimPrecision,
                _trackedAim.Z + step.Z * _parameters.AimPrecision);
        }

        bool mounted = AiCombatBurst.FiresInBursts(sense.Category);
        // Weapons that do not fire in bursts get no trigger commands here at all; the phase then
        // stays in Fire until a cancel or the end.
        if (!mounted)
        {
            return new AiCombatCommand();
        }

        bool noBurst = sense.BurstSize == 1;
        // A burst ends when its expected rounds are spent or the clip runs dry, whichever comes
        // first; the count of fired bursts rises once per ending.
        if (_roundsLeft <= 0 || sense.AmmoInClip <= 0)
        {
            BurstsFired++;
            Phase = AiCombatPhase.Stand;
            return new AiCombatCommand();
        }

        // A changed magazine count means a round left the gun.
        if (sense.AmmoInClip != _ammoLastTick)
        {
            _ammoLastTick = sense.AmmoInClip;
            _roundsLeft--;

            // Single shots wait a random delay before the next pull; bursts refire at once.
            _shotDelayTicks = noBurst
                ? (int)((_random() * _parameters.RandomShotDelaySeconds
                    + _parameters.MinimumShotDelaySeconds) * 30.0)
                : 0;

            // A single-shot gun spends the tick on which its round left without pulling again, so
            // the delay starts counting on the next tick.
            if (noBurst)
            {
                return new AiCombatCommand { FirePose = true };
            }
        }

        var hold = new AiCombatCommand { FirePose = true, TurnTo = _trackedAim };

        // Hold the pull until the gun is reported on target.
        if (!Aimed)
        {
            return hold;
        }

        if (_shotDelayTicks > 0)
        {
            _shotDelayTicks--;
            return hold;
        }

        return new AiCombatCommand { FirePose = true, TurnTo = _trackedAim, PullTrigger = true };
    }

    private AiCombatCommand Reloading(in AiCombatSense sense, bool standing, bool togglesReload = true)
    {
        // The non-short-circuit "and" is used on two plain flags, so both are read; the result is
        // the same as with "&&".
        if (sense.AmmoInClip > 0 & standing)
        {
            // Refilled and standing: back to Stand, alternating the reload style.
            if (togglesReload)
            {
                // The style flips only on completed reloads, so consecutive reloads alternate
                // between restocking directly and using the reload routine.
                _reloadThroughInput = !_reloadThroughInput;
            }

            Phase = AiCombatPhase.Stand;
            return new AiCombatCommand();
        }

        // The trigger is released every tick of a reload so a held pull from the burst cannot
        // carry over.
        return new AiCombatCommand { ReleaseTrigger = true, PressReload = _reloadThroughInput,
            ReloadWeaponDirectly = !_reloadThroughInput };
    }

    private AiCombatCommand End()
    {
        Phase = AiCombatPhase.Ended;
        return new AiCombatCommand { Ended = true, Aim = AiAimMode.None };
    }
}
