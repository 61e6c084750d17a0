using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Formats.Animation;
using FentaTec.Game.Ai;
using FentaTec.Game.Igi2.Ai;
using FentaTec.Game.Igi2.Ai.Runtime;
using FentaTec.Game.Igi2.Animation;
using FentaTec.Game.Igi2.Humans;
using FentaTec.Game.Igi2.Interaction;
using FentaTec.Game.Igi2.Player;
using FentaTec.Game.Igi2.Weapons;
using FentaTec.Game.Saves;

namespace FentaTec.Game.Igi2.Soldiers;

/// <summary>
/// An enemy (or friendly) soldier's body: the human its mind drives through a frame of channels
/// each think step. The body keeps its own locomotion over the soldier states
/// (<see cref="Igi2SoldierState"/>), each state playing the animation
/// <see cref="Igi2SoldierStateAnimations"/> maps it to, packs what the channels ask for into its
/// <see cref="Signal"/> word, takes weapon and explosion hits, and can be killed outright or from
/// behind.
/// </summary>
public sealed class Igi2HumanSoldier : Igi2Human, IIgi2WeaponHitTarget, IIgi2ExplosionTarget, IIgi2Activatable
{
    /// <summary>Seconds a state's animation blends in over.</summary>
    private const float StateBlend = 0.2f;

    /// <summary>The normal animation step: 160 clip units a tick.</summary>
    private const int NormalTimeStep = 160;

    /// <summary>How far behind a soldier a silent kill is offered, in world units.</summary>
    private const double SilentKillReach = 3072d;

    private IIgi2PlayerWeaponControl _weapon;
    private readonly HashSet<object> _reportedTo = new(ReferenceEqualityComparer.Instance);
    private bool _isSilentlyKilled;

    /// <summary>Creates the body around its weapon controller, animation and surroundings.</summary>
    public Igi2HumanSoldier(
        IIgi2PlayerWeaponControl weapon,
        IIgi2HumanAnimation animation,
        IIgi2HumanSurroundings surroundings)
        : base(animation, surroundings, human => ((Igi2HumanSoldier)human).CreateLocomotion())
    {
        ArgumentNullException.ThrowIfNull(weapon);
        _weapon = weapon;
        weapon.Bind(this);
    }

    /// <inheritdoc/>
    protected override IIgi2HumanWeapon HumanWeapon => Weapon;

    /// <summary>The soldier's weapon controller.</summary>
    public IIgi2PlayerWeaponControl Weapon
    {
        get => _weapon;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _weapon = value;
            value.Bind(this);
        }
    }

    /// <inheritdoc/>
    public override bool IsAi => true;

    /// <inheritdoc/>
    public override bool HasFireFrame => Mind is not null;

    /// <summary>
    /// The fire origin and direction the mind aims the weapon with. The mind's aim already carries
    /// the soldier's accuracy, so no spread is added here.
    /// </summary>
    public override Igi2FireFrame GetFireFrame(bool addInaccuracy)
    {
        IIgi2SoldierMind mind = Mind ?? throw new InvalidOperationException("A soldier without a mind has no fire frame.");
        return new Igi2FireFrame(mind.FirePosition, [.. mind.FireOrientation]);
    }

    /// <inheritdoc/>
    public override int WeaponObjectCount() => BodyWeaponObjectCount();

    /// <summary>What drives the body: the AI, or the idle mind of a soldier standing by.</summary>
    public IIgi2SoldierMind? Mind { get; set; }

    /// <summary>The level's AI difficulty the soldier was spawned under.</summary>
    public AiDifficulty Difficulty { get; set; }

    /// <summary>The level's death-animation cycle, shared by every soldier's deaths.</summary>
    public Igi2DeathAnimCycle DeathCycle { get; set; } = new();

    /// <summary>The animation trigger types the body answers.</summary>
    public Igi2AnimTriggers? AnimTriggers { get; set; }

    /// <summary>The task's bone hierarchy number.</summary>
    public int BoneHierarchy { get; set; }

    /// <summary>The task's stand animation number, the clip the soldier idles with.</summary>
    public int StandAnimation { get; set; }

    /// <summary>Whether the stand animation loops.</summary>
    public bool IsLoopStandAnimation { get; set; }

    /// <summary>Whether the soldier walks rather than runs; the walk channel toggles it.</summary>
    public bool IsWalk { get; set; }

    /// <summary>Whether a security camera has already seen the soldier.</summary>
    public bool IsSeenByCamera { get; set; }

    /// <summary>The chance a shot the soldier fires hits, 0 to 1.</summary>
    public float WeaponHitProbability { get; set; } = 1f;

    /// <summary>The upper-body flags the AI's animation actions keep (bit 0: an animation was obtained).</summary>
    public int UpperBodyFlags { get; set; }

    /// <summary>The upper-body clip slot playing now.</summary>
    public Igi2SoldierUpperBody UpperBodyState { get; private set; }

    /// <summary>The room or sector the soldier stands in, as the world last placed it.</summary>
    public object? Sector { get; set; }

    /// <summary>The stationary gun the soldier mans, or null.</summary>
    public IIgi2AiMountedGun? MountedGun { get; set; }

    /// <summary>The seat of the manned gun, whose place and facing stand in for the head's.</summary>
    public Igi2SeatView? SeatView => MountedGun?.Seat;

    /// <summary>The body's signal word, packed from the channels at the start of each tick.</summary>
    public Igi2SoldierSignal Signal
    {
        get => (Igi2SoldierSignal)Locomotion.Flags;
        set => Locomotion.Flags = (uint)value;
    }

    /// <summary>Live, dying while the death animation plays, then dead.</summary>
    public SoldierLifeState LifeState => !IsDead
        ? SoldierLifeState.Live
        : IsDeathAnimationDone ? SoldierLifeState.Dead : SoldierLifeState.Dying;

    /// <summary>Puts the body in its first state once its place, heading, team and random are set.</summary>
    public void Create()
    {
        WorldPreviousPosition = Position;
        GroundPreviousPosition = Position;
        Locomotion.Enter(Igi2SoldierState.Stand, this);
    }

    /// <summary>Takes the level's damage multipliers for the soldier's AI type.</summary>
    public void AfterLoad(IReadOnlyList<float> damageMultipliers)
    {
        ArgumentNullException.ThrowIfNull(damageMultipliers);
        Damage.Clear(damageMultipliers);
    }

    /// <summary>Takes the hit points the level's tweaks give the soldier's AI type and difficulty.</summary>
    public void ApplyTweaks(Igi2AiTweaks tweaks)
    {
        ArgumentNullException.ThrowIfNull(tweaks);
        Damage.MaxDamage = tweaks.HitPoints;
    }

    /// <summary>One tick of the body with the frame of channels the mind hands it.</summary>
    public void Update(ReadOnlySpan<float> channels)
    {
        Channels.Accept(channels);
        if (Channels.WasPressed(Igi2SoldierChannel.ToggleWalk))
        {
            IsWalk = !IsWalk;
        }

        Locomotion.Tick(this);
        UpdateBody();
        Animation.StepMain();
        TouchPose();
        if (Channels.IsHeld(Igi2SoldierChannel.Fire) && !IsDead)
        {
            Weapon.Fire(0);
        }
    }

    /// <summary>Runs what the weapon has held back this tick.</summary>
    public void RunDelayed() => Weapon.RunDelayed();

    /// <summary>Scales this tick's animation step, e.g. 1.5 plays half as fast again.</summary>
    public void ScaleAnimationTimeStep(float scale)
        => Animation.MainTimeStep = X87Single.ToInt32((X87Single)Animation.MainTimeStep * (X87Single)scale);

    /// <summary>Whether every animation blend has run its course.</summary>
    public bool IsBlendFinished => Animation.IsBlendFinished;

    /// <summary>Whether the weapon has an upper-body clip for the state.</summary>
    public bool HasWeaponAnimationForState(int state) => Animation.HasUpperBodyClipForState(state);

    /// <summary>Plays the weapon's upper-body clip for the state.</summary>
    public void SetUpperBodyAnimationFromState(int state, float blendSeconds)
        => Animation.PlayUpperBodyState(state, 0, blendSeconds);

    /// <summary>Plays a named upper-body clip.</summary>
    public void SetUpperBodyAnimation(string name, float blendSeconds)
        => Animation.PlayUpperBodyNamed(name, 0, blendSeconds);

    /// <summary>Lets the upper body go back to the main animation.</summary>
    public void ClearUpperBodyAnimation(float blendSeconds)
    {
        Animation.ClearUpperBody(blendSeconds);
        UpperBodyState = Igi2SoldierUpperBody.Idle;
    }

    /// <summary>Releases the weapon's triggers.</summary>
    public void ReleaseTrigger() => Weapon.ReleaseTriggers();

    /// <summary>Reloads when the weapon in hand holds less than <paramref name="fraction"/> of a clip.</summary>
    public void ReloadIfBelow(double fraction)
    {
        if (Weapon.Inventory is not { Current: { } weapon } inventory)
        {
            return;
        }

        int clip = weapon.WeaponType.AmmoInfo(0, inventory.Tables).RoundsPerClip;
        if (weapon.Loaded(0) < fraction * clip)
        {
            Weapon.Firing?.Reload();
        }
    }

    /// <summary>The head bone's place in the world, from this tick's pose.</summary>
    public Vector3d CheapHeadBonePosition() => BonePosition(Model?.HeadBone ?? -1);

    /// <summary>The head bone's place in the body's own frame; zero without a pose.</summary>
    public Vector3f HeadBoneLocalPosition()
    {
        int head = Model?.HeadBone ?? -1;
        BonePose? pose = CurrentPose();
        return pose is not null && head >= 0 && head < pose.BoneCount ? pose.Positions[head] : default;
    }

    /// <summary>Whether the soldier has already reported to the squad.</summary>
    public bool HasReportedTo(object? squad) => squad is not null && _reportedTo.Contains(squad);

    /// <summary>Records that the soldier has reported to the squad.</summary>
    public void ReportTo(object? squad)
    {
        if (squad is not null)
        {
            _reportedTo.Add(squad);
        }
    }

    /// <summary>Kills the soldier on the spot, whatever damage he still had to take.</summary>
    public void KillOutright()
    {
        if (IsDead)
        {
            return;
        }

        Damage.Add(Damage.LastPart, Math.Max(Damage.MaxDamage - Damage.Damage, 0f) / Math.Max(Damage.Multiplier(Damage.LastPart), float.Epsilon));
        IsDead = true;
    }

    /// <summary>
    /// Killed from behind: the soldier takes the killer's heading, so the two animations line up,
    /// and goes down without a sound.
    /// </summary>
    public void KillSilently(float gamma, Vector3d killerPosition)
    {
        if (IsDead)
        {
            return;
        }

        Gamma = gamma;
        IdealGamma = gamma;
        _isSilentlyKilled = true;
        IsDead = true;
        Locomotion.Enter(Igi2SoldierState.SilentKill, this);
    }

    /// <summary>An animation trigger fired on the body: the clip's sound, a footstep or a bodyfall.</summary>
    public void TriggerFromBody(in Igi2AnimationTrigger trigger)
    {
        if (AnimTriggers is { } triggers)
        {
            TriggerHumanType(in trigger, triggers);
        }
    }

    /// <summary>A gunshot: the struck part takes the damage, scaled by its multiplier, and the body is hit.</summary>
    public void WeaponHit(in Igi2WeaponHit hit)
    {
        if (IsDead || Mind?.IsInvulnerable == true)
        {
            return;
        }

        Igi2DamagePart part = DamagePartOf(hit);
        Damage.LastPart = part;
        Damage.Add(part, ((X87Single)hit.Damage * (X87Single)Damage.Multiplier(part)).F);
        Signal |= Igi2SoldierSignal.Hit;
        if (hit.Shooter is Igi2Human shooter)
        {
            shooter.HitByYou(this);
        }

        if (Damage.IsFatal)
        {
            IsDead = true;
            (hit.Shooter as Igi2Human)?.KilledByYou(this);
        }

        CreateFleshEnterEffect(hit.ShotVector, hit.Intersection.Position, this);
    }

    /// <summary>A blast: the chest takes what reaches the body.</summary>
    public void ExplosionHit(in Igi2ExplosionHit hit)
    {
        if (IsDead || Mind?.IsInvulnerable == true)
        {
            return;
        }

        X87Single reached = hit.Resolve(Position, ModelRadius, this);
        if (reached.Value == 0d)
        {
            return;
        }

        Damage.LastPart = Igi2DamagePart.Chest;
        Damage.Add(Igi2DamagePart.Chest, (reached * (X87Single)Damage.Multiplier(Igi2DamagePart.Chest)).F);
        Signal |= Igi2SoldierSignal.Hit;
        if (Damage.IsFatal)
        {
            IsDead = true;
        }
    }

    /// <summary>The body's centre, where a silent kill is aimed.</summary>
    public Vector3d Centre => Position;

    /// <summary>The body's radius.</summary>
    public float Radius => ModelRadius;

    /// <summary>A soldier is offered for a silent kill.</summary>
    public Igi2ActivateKind Kind => Igi2ActivateKind.SilentKill;

    /// <summary>Offers the soldier while he lives and the eye stands behind him, within reach.</summary>
    public void EvaluateActivate(Igi2EvaluateActivate context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (IsDead || !IsActive)
        {
            return;
        }

        float[] rows = OrientationRows;
        double dx = context.ViewPosition.X - Position.X;
        double dy = context.ViewPosition.Y - Position.Y;
        // The body faces along its second axis; the eye must be on the other side.
        double ahead = rows[1] * dx + rows[4] * dy;
        if (ahead < 0d && dx * dx + dy * dy < SilentKillReach * SilentKillReach)
        {
            context.Resolve(Position, this);
        }
    }

    /// <summary>Saves the body: place, heading, team, damage, life and locomotion state.</summary>
    public void WriteSoldierState(StateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Real64x3(Position);
        writer.Real(Gamma);
        writer.Real(IdealGamma);
        writer.Int(Team);
        writer.Real(Damage.Damage);
        writer.Bool(IsDead);
        writer.Bool(IsActive);
        writer.Bool(IsWalk);
        writer.Int(TimesSpotted);
        writer.Int(Locomotion.CurrentState);
    }

    /// <summary>Restores what <see cref="WriteSoldierState"/> saved, in the same order.</summary>
    public void ReadSoldierState(StateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        Position = reader.Real64x3();
        Gamma = reader.Real();
        IdealGamma = reader.Real();
        Team = reader.Int();
        float damage = reader.Real();
        IsDead = reader.Bool();
        IsActive = reader.Bool();
        IsWalk = reader.Bool();
        TimesSpotted = reader.Int();
        int state = reader.Int();
        if (damage > Damage.Damage)
        {
            Damage.Add(Damage.LastPart, (damage - Damage.Damage) / Math.Max(Damage.Multiplier(Damage.LastPart), float.Epsilon));
        }

        if ((uint)state < (uint)Locomotion.StateCount)
        {
            Locomotion.Enter(state, this);
        }
    }

    // ---- locomotion ---------------------------------------------------------------------

    private TaskStateMachine CreateLocomotion()
    {
        var states = new TaskStateFunction[Igi2SoldierState.Count];
        for (int state = 0; state < states.Length; state++)
        {
            int entered = state;
            states[state] = (_, _) => Enter(entered);
        }

        return new TaskStateMachine((_, _) => PackSignal(), states, Igi2SoldierState.Stand);
    }

    private bool Has(Igi2SoldierSignal bit) => (Signal & bit) != 0;

    private void Go(int state) => Locomotion.Enter(state, this);

    /// <summary>Packs this tick's channels into the signal word, keeping the bits that persist.</summary>
    private void PackSignal()
    {
        Igi2SoldierSignal signal = Signal & Igi2SoldierSignal.KeptMask;
        void From(Igi2HumanChannel channel, Igi2SoldierSignal bit)
        {
            if (Channels.IsHeld(channel))
            {
                signal |= bit;
            }
        }

        From(Igi2SoldierChannel.StrafeLeft, Igi2SoldierSignal.StrafeLeft);
        From(Igi2SoldierChannel.StrafeRight, Igi2SoldierSignal.StrafeRight);
        From(Igi2SoldierChannel.Forward, Igi2SoldierSignal.Forward);
        From(Igi2SoldierChannel.Backward, Igi2SoldierSignal.Backward);
        From(Igi2SoldierChannel.Fire, Igi2SoldierSignal.Fire);
        From(Igi2SoldierChannel.Channel7, Igi2SoldierSignal.Channel7);
        From(Igi2SoldierChannel.Reload, Igi2SoldierSignal.Reload);
        From(Igi2SoldierChannel.Channel9, Igi2SoldierSignal.Channel9);
        From(Igi2SoldierChannel.Kneel, Igi2SoldierSignal.Kneel);
        From(Igi2SoldierChannel.LieDown, Igi2SoldierSignal.LieDown);
        From(Igi2SoldierChannel.StandAction, Igi2SoldierSignal.StandAction);
        From(Igi2SoldierChannel.Activate, Igi2SoldierSignal.Activate);
        From(Igi2SoldierChannel.Tense, Igi2SoldierSignal.Tense);
        From(Igi2SoldierChannel.Aim, Igi2SoldierSignal.Aim);
        From(Igi2SoldierChannel.ThrowGrenade, Igi2SoldierSignal.ThrowGrenade);
        From(Igi2SoldierChannel.CloseCombat, Igi2SoldierSignal.CloseCombat);
        From(Igi2SoldierChannel.Turn, Igi2SoldierSignal.Turn);
        From(Igi2SoldierChannel.PressSwitch, Igi2SoldierSignal.PressSwitch);
        From(Igi2SoldierChannel.RollLeft, Igi2SoldierSignal.RollLeft);
        From(Igi2SoldierChannel.RollRight, Igi2SoldierSignal.RollRight);
        if (IsWalk)
        {
            signal |= Igi2SoldierSignal.Walk;
        }

        if (IsDead)
        {
            signal |= Igi2SoldierSignal.Dead;
        }

        if (Animation.MainEnded)
        {
            signal |= Igi2SoldierSignal.MainEnded;
        }

        if (Animation.UpperBodyEnded)
        {
            signal |= Igi2SoldierSignal.UpperBodyEnded;
        }

        Signal = signal;
    }

    /// <summary>Enters a state: its animation starts, and the state's run takes over.</summary>
    private void Enter(int state)
    {
        Pose = state switch
        {
            >= Igi2SoldierState.Kneel and <= Igi2SoldierState.KneelToLieDown => Igi2HumanPose.Crouching,
            Igi2SoldierState.StandToKneel => Igi2HumanPose.Crouching,
            >= Igi2SoldierState.LieDown and <= Igi2SoldierState.LieDownReload => Igi2HumanPose.LyingFlat,
            Igi2SoldierState.StandToLieDown or Igi2SoldierState.LieDownHit => Igi2HumanPose.LyingFlat,
            >= Igi2SoldierState.FirstLieDownDie and <= Igi2SoldierState.LastLieDownDie => Igi2HumanPose.LyingFlat,
            _ => Igi2HumanPose.Standing,
        };
        Animation.PlayState(state, 0, StateBlend);
        if (IsLooping(state))
        {
            Animation.LoopMain();
        }

        Locomotion.Current = (_, _) => Run(state);
    }

    /// <summary>The states that hold until something changes, as against those that play once.</summary>
    private static bool IsLooping(int state) => state is Igi2SoldierState.Stand or Igi2SoldierState.StandTurn
        or Igi2SoldierState.PanicForward or Igi2SoldierState.RunForward or Igi2SoldierState.WalkForward
        or (>= Igi2SoldierState.TenseRunForward and <= Igi2SoldierState.Kneel) or Igi2SoldierState.KneelTurn
        or Igi2SoldierState.LieDown or Igi2SoldierState.Fall or Igi2SoldierState.StationaryGun;

    private void Run(int state)
    {
        bool ended = Has(Igi2SoldierSignal.MainEnded);
        switch (state)
        {
            case Igi2SoldierState.Dead:
                return;
            case >= Igi2SoldierState.FirstLieDownDie and <= Igi2SoldierState.LastDie:
            case Igi2SoldierState.SilentKill:
                if (ended)
                {
                    IsDeathAnimationDone = true;
                    Go(Igi2SoldierState.Dead);
                }

                return;
        }

        if (IsDead)
        {
            Go(Die(state));
            return;
        }

        switch (state)
        {
            case Igi2SoldierState.Stand:
            case Igi2SoldierState.StandTurn:
                RunStanding(state);
                return;
            case Igi2SoldierState.PanicForward:
            case Igi2SoldierState.RunForward:
            case Igi2SoldierState.WalkForward:
            case >= Igi2SoldierState.TenseRunForward and <= Igi2SoldierState.TenseRunBackward:
                RunMoving(state);
                return;
            case Igi2SoldierState.Kneel:
            case Igi2SoldierState.KneelTurn:
                RunKneeling(state);
                return;
            case Igi2SoldierState.LieDown:
                RunLying();
                return;
            case Igi2SoldierState.Fall:
                if (Has(Igi2SoldierSignal.Grounded))
                {
                    Go(Igi2SoldierState.Stand);
                }

                return;
            case Igi2SoldierState.StationaryGun:
                if (MountedGun is null || Has(Igi2SoldierSignal.StandAction))
                {
                    Go(Igi2SoldierState.Stand);
                }

                return;
        }

        // Every other state plays its animation once, then goes back to the posture it came from.
        if (ended)
        {
            Go(After(state));
        }
    }

    private void RunStanding(int state)
    {
        if (Has(Igi2SoldierSignal.Hit)) { Signal &= ~Igi2SoldierSignal.Hit; Go(Igi2SoldierState.Hit); return; }
        if (Has(Igi2SoldierSignal.Kneel)) { Go(Igi2SoldierState.StandToKneel); return; }
        if (Has(Igi2SoldierSignal.LieDown)) { Go(Igi2SoldierState.StandToLieDown); return; }
        if (Has(Igi2SoldierSignal.RollLeft)) { Go(Igi2SoldierState.StandRollLeft); return; }
        if (Has(Igi2SoldierSignal.RollRight)) { Go(Igi2SoldierState.StandRollRight); return; }
        if (Has(Igi2SoldierSignal.ThrowGrenade)) { Go(Igi2SoldierState.StandThrowGrenade); return; }
        if (Has(Igi2SoldierSignal.CloseCombat)) { Go(Igi2SoldierState.StandCloseCombat); return; }
        if (Has(Igi2SoldierSignal.PressSwitch)) { Go(Igi2SoldierState.StandPressSwitch); return; }
        if (Has(Igi2SoldierSignal.StandAction)) { Go(MountedGun is null ? Igi2SoldierState.StandAction : Igi2SoldierState.StationaryGun); return; }
        int moving = Moving();
        if (moving >= 0) { Go(moving); return; }
        int turning = Has(Igi2SoldierSignal.Turn) ? Igi2SoldierState.StandTurn : Igi2SoldierState.Stand;
        if (turning != state)
        {
            Go(turning);
        }
    }

    private void RunMoving(int state)
    {
        if (Has(Igi2SoldierSignal.Hit)) { Signal &= ~Igi2SoldierSignal.Hit; Go(Igi2SoldierState.Hit); return; }
        int moving = Moving();
        if (moving < 0)
        {
            Go(Igi2SoldierState.Stand);
        }
        else if (moving != state)
        {
            Go(moving);
        }
    }

    private void RunKneeling(int state)
    {
        if (Has(Igi2SoldierSignal.Hit)) { Signal &= ~Igi2SoldierSignal.Hit; Go(Igi2SoldierState.Hit); return; }
        if (Has(Igi2SoldierSignal.LieDown)) { Go(Igi2SoldierState.KneelToLieDown); return; }
        if (!Has(Igi2SoldierSignal.Kneel)) { Go(Igi2SoldierState.KneelToStand); return; }
        if (Has(Igi2SoldierSignal.RollLeft)) { Go(Igi2SoldierState.KneelRollLeft); return; }
        if (Has(Igi2SoldierSignal.RollRight)) { Go(Igi2SoldierState.KneelRollRight); return; }
        int turning = Has(Igi2SoldierSignal.Turn) ? Igi2SoldierState.KneelTurn : Igi2SoldierState.Kneel;
        if (turning != state)
        {
            Go(turning);
        }
    }

    private void RunLying()
    {
        if (Has(Igi2SoldierSignal.Hit)) { Signal &= ~Igi2SoldierSignal.Hit; Go(Igi2SoldierState.LieDownHit); return; }
        if (!Has(Igi2SoldierSignal.LieDown)) { Go(Igi2SoldierState.LieDownToStand); return; }
        if (Has(Igi2SoldierSignal.Reload)) { Go(Igi2SoldierState.LieDownReload); return; }
        if (Has(Igi2SoldierSignal.Fire)) { Go(Igi2SoldierState.LieDownFire); }
    }

    /// <summary>The moving state the channels ask for, or -1 when the soldier should stand.</summary>
    private int Moving()
    {
        bool tense = Has(Igi2SoldierSignal.Tense) || Has(Igi2SoldierSignal.Aim);
        if (Has(Igi2SoldierSignal.Forward))
        {
            return tense ? Igi2SoldierState.TenseRunForward
                : Has(Igi2SoldierSignal.Walk) ? Igi2SoldierState.WalkForward : Igi2SoldierState.RunForward;
        }

        if (Has(Igi2SoldierSignal.Backward)) return Igi2SoldierState.TenseRunBackward;
        if (Has(Igi2SoldierSignal.StrafeLeft)) return Igi2SoldierState.TenseRunLeft;
        if (Has(Igi2SoldierSignal.StrafeRight)) return Igi2SoldierState.TenseRunRight;
        return -1;
    }

    /// <summary>Where a state that plays once comes back to.</summary>
    private static int After(int state) => state switch
    {
        Igi2SoldierState.StandToKneel or Igi2SoldierState.KneelRollLeft or Igi2SoldierState.KneelRollRight => Igi2SoldierState.Kneel,
        Igi2SoldierState.StandToLieDown or Igi2SoldierState.KneelToLieDown or Igi2SoldierState.LieDownFire
            or Igi2SoldierState.LieDownReload or Igi2SoldierState.LieDownHit => Igi2SoldierState.LieDown,
        _ => Igi2SoldierState.Stand,
    };

    /// <summary>
    /// The death a state falls into: lying, kneeling or standing, taking the next of the level's
    /// shared cycle within the range (or the single death of a silent kill).
    /// </summary>
    private int Die(int state)
    {
        if (_isSilentlyKilled)
        {
            return Igi2SoldierState.SilentKill;
        }

        (int first, int last) = Pose switch
        {
            Igi2HumanPose.LyingFlat => (Igi2SoldierState.FirstLieDownDie, Igi2SoldierState.LastLieDownDie),
            Igi2HumanPose.Crouching => (Igi2SoldierState.FirstKneelDie, Igi2SoldierState.LastKneelDie),
            _ => (Igi2SoldierState.FirstDie, Igi2SoldierState.LastDie),
        };
        int count = last - first + 1;
        int next = DeathCycle.Next;
        DeathCycle.Next = (next + 1) % count;
        return first + ((next % count) + count) % count;
    }
}
