using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Player;

/// <summary>
/// The retail human collision + locomotion body: grounding, wall and ceiling response, step
/// transition, hit shove with segmented250 catch-up, roof/crouch probe, terrain sliding.
/// </summary>
public sealed class PlayerBody
{
    public PlayerCheatOptions Cheats { get; private set; } = PlayerCheatOptions.Retail;

    /// <summary>The player's health record, shared with the HUD and saved game.</summary>
    public HumanHealth Health { get; private set; } = new HumanHealth(HumanHitZoneTable.Player, 1f);

    public const double StandingEyeHeight = 6703.44;
    public const double StandingOriginHeight = 3877.2;
    public const double StandingEyeOverOrigin = 2826.24;
    public const double CrouchingOriginHeight = 1753.8;
    public const double CrouchingEyeOverOrigin = 1433.6;
    public const double CrouchingEyeHeight = CrouchingOriginHeight + CrouchingEyeOverOrigin;

    private const double RoofProbeUnits = 8192d;
    private const int HeldUpFallTicks = 3;
    private const float HeldUpFallShare = 0.25f;

    private WorldRayCast? _sweepCast;

    /// <summary>
    /// The <c>jump_1</c> one-shot fired when the human leaves the ground (MIH opcode 756) and the
    /// impact sound when it lands; host code plays them and meters speech around them.
    /// </summary>
    public const string JumpSoundName = "jump_1";

    /// <summary>Shipped 97.16°-class pitch clamp (~89.17°).</summary>
    public const float PitchLimit = 1.553343f;

    /// <summary>
    /// The shove per 62.5 FPS tick (34k/s cruise) retail pins per tick in
    /// <c>projectile_hit_human</c> — distance-independent, which is why a lingering shell ahead
    /// of you stops you entirely (6 m at point-blank, continuing to push while you stand in it).
    /// </summary>
    public const float HitShoveUnitsPerTick = 189.62962f;

    // ===== Hit shove: retail "hit data", pinned to PROJECTL.DLL op_6:0061BDE0 (3b5597) =====
    // A static projectile sleeps, replaces its hit priority, then seeds a fixed local
    // [-95 ... -4096 ... 247.5] vector (in the wall/floor coordinate knot at 010f4f60) plus the
    // target's current left/up shove basis into owner state +0x78, earns 62.5 points/tick,
    // and wakes at 1s — which is why a shell whose detonation misses the trigger radius
    // still floors its walker AT its centre instead. The shell hit sound
    // (weapons_hit_normal, PROJECTL.DLL op_5:0000F3A0, 3b5538) then calls
    // target `key_shock_da_1(-256,0,0)`, which forward-calls Human_Hit and, for elevated human
    // states (typed +0x110 == 2), applies the fixed shock and reference No_Idle1 lock.
    // The one-tick catch-up in segmented250 times 189.62962 units = the write's 4096.

    /// <summary>
    /// The residual carried one tick ahead: retail update_unit_shock_state folds half of it into
    /// the segmented250 that completes the first frame and keeps only the second half. Normal
    /// life starts with no shove — the full seed takes effect this tick.
    /// </summary>
    private static FentaTec.Core.Numerics.Vector3f FadeHitShove(FentaTec.Core.Numerics.Vector3f shove)
        => HumanSlopeSlide.Damp(shove);

    /// <summary>
    /// Retail ticks a hit projectile is worked against before its own frame runs
    /// (segmented250 catch-up): get_noitem, the shock, THEN animate —
    /// so a direct shot freezes the hittee's animation phase for <c>n</c> ticks and earns
    /// <c>62.5 × n</c> points of shove; a splash whose 750 points only carry 500 works
    /// 500/62.5 = 8 and earns 500, and the human walks on. (The +125 is reset_unit_mobility's
    /// road/lean term, added LATER in the frame, after segmented250, not part of the shove.)
    /// The per-tick shoves are then applied one tick at a time through collision, which
    /// compounds differently: the sleeping unit's animation is skipped on those ticks, so no root
    /// motion rides along while the shove carries a wall hit into a fall or a flush against a wall.
    /// </summary>
    public System.Collections.Generic.List<FentaTec.Core.Numerics.Vector3d> CatchUpHitShove(FentaTec.Core.Numerics.Vector3f push, int ticks,
        System.Func<FentaTec.Core.Numerics.Vector3d, FentaTec.Core.Numerics.Vector3d>? move = null)
    {
        // Without a caller-provided translator, still slide this body against its sweep.
        move ??= SlideBy;
        var seed = push;
        var offset = default(FentaTec.Core.Numerics.Vector3d);
        // A negative tick count gives an empty list and runs no shove steps, but the seed is still
        // added to HitShove.
        var offsets = new System.Collections.Generic.List<FentaTec.Core.Numerics.Vector3d>(System.Math.Max(ticks, 0));
        for (var tick = 0; tick < ticks; tick++)
        {
            // The seed is damped before each step, so the first step already uses the faded value.
            seed = FadeHitShove(seed);
            offset += move(new FentaTec.Core.Numerics.Vector3d(seed.X, seed.Y, seed.Z));
            offsets.Add(offset);
        }
        // After the catch-up, the remaining seed carries into the per-tick HitShove. Only X and Y
        // are added, and HitShove.Z is left alone.
        AddHitShove(seed.X, seed.Y);
        return offsets;
    }

    /// <summary>
    /// Sweeps the body by <paramref name="delta"/> one axis at a time with wall sliding and
    /// returns the actual displacement — the shove's translation when no caller-supplied
    /// translator (<see cref="CatchUpHitShove"/>) does it instead.
    /// </summary>
    private FentaTec.Core.Numerics.Vector3d SlideBy(FentaTec.Core.Numerics.Vector3d delta)
    {
        var start = Position;
        var destination = start + delta;
        // With no caster at all, the move goes through unblocked.
        if (Walls is not null || TerrainWalls is not null)
        {
            destination = HumanWallSweep.Sweep(start, destination, IsGrounded, IsCrouched, _sweepCast ??= SweepCast).Destination;
        }
        Position = destination;
        return destination - start;
    }

    /// <summary>
    /// Zeroes every conditionally-applied fall quantity left over from a previous
    /// stand: the engine's accumulated vertical velocity (<c>char_y_velocity</c>) and the
    /// fall it carries. A restored player's horizontal velocity survives the snap, so without
    /// this the first simulated tick would still apply <c>velocity × 208</c> of leftover
    /// gravity — about +0.19 m of climb over 80 simulated seconds.
    /// </summary>
    public void StopStrayFall()
    {
        // Clearing the pending landing velocity means no fall damage is applied on the next tick.
        _pendingLandingVelocityZ = null;
        _pendingWalkOffVelocity = null;
        Velocity = default;
        InheritedVelocity = default;
        // IsGrounded is set without any floor probe. The next Settle confirms it or clears it.
        IsGrounded = true;
    }

    /// <summary>
    /// Brings the whole body to rest for an interactive placement (pickup, weapon grab,
    /// checkpoint) — <see cref="StopStrayFall"/> plus the horizontal drift a restored run carries.
    /// </summary>
    public void ComeToRest()
    {
        StopStrayFall();
        HitShove = default;
        SlopeSlide = default;
        _previousStep = default;
    }


    public HumanPlayerParameters? Parameters { get; set; }

    /// <summary>
    /// Adopts the player's <see cref="HumanHealth"/> record — the same object the HUD and
    /// saved game read, with the whole-level attack arming (3b0f3f) wired in.
    /// The activation has already scaled the maximum; cheats scale the current record, so the
    /// two multiply exactly as retail's separate nodes do.
    /// </summary>
    public void UseHealth(HumanHealth health)
    {
        ArgumentNullException.ThrowIfNull(health);
        Health = health;
        ApplyHealthCheats();
    }
    /// <summary>
    /// Applies persistent retail cheats immediately; a changed health multiplier also
    /// rescales the shared record and preserves its current fraction.
    /// </summary>
    public void ApplyCheats(PlayerCheatOptions cheats)
    {
        // Passing equal options again does nothing, so the health maximum is not rescaled again.
        if (cheats == Cheats)
        {
            return;
        }
        Cheats = cheats;
        ApplyHealthCheats();
    }
    private void ApplyHealthCheats()
    {
        // The maximum is always rescaled from BaseMaximumHealth, so repeated calls never stack the
        // multiplier.
        Health.RescaleMaximumHealth(Health.BaseMaximumHealth * Cheats.HealthMultiplier);
        Health.Invulnerable = Cheats.InfiniteHealth;
    }
    /// <summary>Fall or hurtle impact applied during the most recent tick (null if none).</summary>
    public HumanFallImpact? LastFallImpact { get; private set; }

    /// <summary>Set only on a frame where the body lifted off the ground by jumping — the host's
    /// trigger for the <see cref="JumpSoundName"/> one-shot and the speech events that ride it,
    /// and never a per-tick "airborne" flag.</summary>
    public bool TookOffThisTick { get; private set; }
    private System.Action<HumanFallImpact>? _fallImpactSink;

    /// <summary>Retail owned-caller's on-fall sink (<c>LiFall.DamageOrder</c>: victim + amount).</summary>
    public void SetFallImpactSink(System.Action<HumanFallImpact> sink)
    {
        _fallImpactSink = sink;
    }

    /// <summary>Effective jump climb speed (shipped value times the godmode multiplier).</summary>
    public double JumpSpeed => (Parameters?.JumpVerticalSpeed ?? 1024.0) * Cheats.JumpMultiplier;

    /// <summary>Effective airborne air-control speed (shipped value times the godmode multiplier).</summary>
    public double AirControlSpeed => (Parameters?.AirControlSpeed ?? 0.5 * HumanPlayerParameters.UnitsPerTickPerKilometrePerHour) * Cheats.SpeedMultiplier;

    /// <summary>Effective forward-launch horizontal speed (shipped value times the godmode multiplier).</summary>
    public double JumpHorizontalSpeed => (Parameters?.JumpHorizontalSpeed ?? 17.5 * HumanPlayerParameters.UnitsPerTickPerKilometrePerHour) * Cheats.SpeedMultiplier;

    /// <summary>Root-motion translation scale: configured delta_translation_scale times the godmode multiplier.</summary>
    public float DeltaTranslationScale => (Parameters?.DeltaTranslationScale ?? 1.75f) * Cheats.SpeedMultiplier;

    /// <summary>Position of the "feet" origin (internal units).</summary>
    public FentaTec.Core.Numerics.Vector3d Position { get; set; }

    /// <summary>Controller yaw (radians, positive counter-clockwise from east in the ground plane).</summary>
    public float Yaw { get; set; }

    /// <summary>Controller pitch (radians, positive toward looking up, clamped to ±PitchLimit).</summary>
    public float Pitch { get; set; }

    /// <summary>Accumulated vertical fall velocity (internal units per tick).</summary>
    public FentaTec.Core.Numerics.Vector3f Velocity { get; private set; }

    /// <summary>Wind / moving-surface carry for the current airborne arc.</summary>
    public FentaTec.Core.Numerics.Vector3f InheritedVelocity { get; set; }

    /// <summary>Optional world ray cast for walls/objects/ceilings; null disables that collision.</summary>
    public WorldRayCast? Walls { get; set; }

    /// <summary>Optional TERRAIN.ELE-fragment ray cast against the humanoid shell
    /// (retail: static units push against terrain wedges like any other collider).</summary>
    public WorldRayCast? TerrainWalls { get; set; }

    /// <summary>Other humans' world positions, one per call, for the shipped ~0.3 m
    /// user-to-user separation; null disables it.</summary>
    public System.Func<System.Collections.Generic.IEnumerable<FentaTec.Core.Numerics.Vector3d>>? OtherHumans { get; set; }

    /// <summary>True while the body pressed into a wall this tick (for walk animation/tests).</summary>
    public bool TouchedWall { get; private set; }

    /// <summary>Accumulated terrain-slide displacement at 0.75x flush-ground speed.</summary>
    public FentaTec.Core.Numerics.Vector3f SlopeSlide { get; private set; }

    /// <summary>Remaining hit shove added to horizontal root motion each tick (walk shock).</summary>
    public FentaTec.Core.Numerics.Vector3f HitShove { get; private set; }

    /// <summary>
    /// Adds horizontal knockback; retail <c>key_shock_da_1</c> is (-256, 0, 0) — forward is
    /// +X here, so baseline damage/explosion shoves pass (+shock, 0) and push the walker
    /// backwards, decaying per tick.
    /// </summary>
    public void AddHitShove(float x, float y)
    {
        HitShove = new FentaTec.Core.Numerics.Vector3f(HitShove.X + x, HitShove.Y + y, HitShove.Z);
    }

    /// <summary>Effective walkable-surface normal when grounded.</summary>
    public FentaTec.Core.Numerics.Vector3f? GroundNormal { get; private set; }

    /// <summary>True when standing on a walkable surface this tick.</summary>
    public bool IsGrounded { get; private set; }

    public bool IsCrouched { get; private set; }

    /// <summary>True while a ceiling is close overhead (roof probe); cleared to stand.</summary>
    public bool UnderRoof { get; private set; }

    public double EyeHeight { get; private set; } = StandingEyeHeight;

    private double _rootHeight = StandingOriginHeight;
    private double _previousRootHeight = StandingOriginHeight;
    private float? _pendingLandingVelocityZ;
    private bool _stateDriven;
    private bool _jumpEntered;

    private FentaTec.Core.Numerics.Vector3f? _pendingWalkOffVelocity;
    private bool _ladderReleaseTick;
    private FentaTec.Core.Numerics.Vector3f _previousStep;

    public FentaTec.Core.Numerics.Vector3d Eye => new(Position.X, Position.Y, Position.Z + EyeHeight);

    /// <summary>
    /// The driving character's <c>fp_unit_pos</c> world position — its skeleton origin,
    /// which is what the retail render scheduler reads while the player is active (the
    /// humanoid's own matrix stays at identity behind the first-person camera). Level
    /// timers and the authored soundscape measure the player here, so ear distances must
    /// too, exactly as <c>wav_play_tracked_object</c> tracks the owner unit every tick.
    /// </summary>
    public FentaTec.Core.Numerics.Vector3d Origin => new(
        Position.X, Position.Y, Position.Z + _rootHeight);

    /// <summary>
    /// Restores the player while a SAVED.CHR ladder state drives the drawn figure
    /// (9B7F4D). <see cref="Origin"/> is the retail <c>fp_unit_pos</c> — the
    /// body-placement transaction table handler: it links the player, assigns the requested
    /// factored matrix (the ladder pose root), marks the unit for collision + gravity, and
    /// sets the bit-2 refresh request consumed by saved_game_execute_phase's update-unit.
    ///
    /// The body update then physically integrates the ladder descent (60 u/s =
    /// 54 / 62.5), settles on the root-raised floor, and — if it reaches the ground — swaps in
    /// No_Idle1 with the shared land impact. Float-fall start stores no
    /// computed pose or velocity and leaves the live body root/eye untouched.
    /// </summary>
    public void BeginFallFromOrigin(
        FentaTec.Core.Numerics.Vector3d origin,
        FentaTec.Core.Numerics.Vector3d lastRootDelta)
    {
        BeginLadderTraversal();
        // The retail climb/descent tables end and begin at the standing rest matrix:
        // the body's world position, freshly synced from the pose. Subtract the standing
        // origin height to recover the feet.
        Position = new FentaTec.Core.Numerics.Vector3d(
            origin.X, origin.Y, origin.Z - StandingOriginHeight);

        // The last significant root-motion delta, re-applied as real horizontal
        // motion for the following CHAR animation step. Route it as a walk-off carry instead of
        // an integral-gravity initial velocity: the next tick marks the body airborne through
        // its normal Z-sweep and falls from rest, so the drop path and landing impact are exact.
        _pendingWalkOffVelocity = new FentaTec.Core.Numerics.Vector3f((float)lastRootDelta.X, (float)lastRootDelta.Y, 0f);
    }

    /// <summary>
    /// Removes exactly one ordinary human's contribution to apparent terrain height and
    /// velocity. An animated ladder pose must not leave this player's internal slide or carry
    /// state behind for other units' terrain samples, so both are cleared for the whole traversal.
    /// </summary>
    public void BeginLadderTraversal()
    {
        _pendingLandingVelocityZ = null;
        _pendingWalkOffVelocity = null;
        Velocity = default;
        InheritedVelocity = default;
        SlopeSlide = default;
        HitShove = default;
        _previousStep = default;
        GroundNormal = null;
        // Ground state is cleared so that the ladder ticks rely on Settle to find the floor again.
        IsGrounded = false;
        TouchedWall = false;
    }

    /// <summary>
    /// Slides an ordinary player downward after a User object descends away (KERNAL.DLL
    /// sat_func_24:003F1AB0 registered from SLID_CHR_ja_echelle, Ghidra
    /// 3b195479; the shorter MIH_CHR companion is 3b1ca4e9). The ladder
    /// transition re-enters the shared body control under an unchanged state once per fixed FPS
    /// tick, after update-unit which is after object animation, so exactly one animation transition
    /// is applied. grounded 003F55D0 moves the predecessor position by the current animation
    /// delta, applies housing slide, checks walls, rebuilds vertical state, and calls the ordinary
    /// ground query. floating_actor_land 00351F60 validates the complete transition
    /// translation, clears position/step text and fires a non-finite transition's
    /// otherwise empty Lua event. The guarded ladder-slide row at 003F86D2 composes
    /// its one-unit X displacement through the same compound velocity helpers, but every ordinary
    /// grounded or empty-route path dispatches 003F55D0 directly (237E2D/2397C6) without
    /// changing its continuation.
    /// </summary>
    public bool TickLadderSlide(IGroundHeightField? terrain, FentaTec.Core.Numerics.Vector3d animationDelta, bool damp = true)
    {
        if (damp)
        {
            // Damping changes Velocity before the destination is built, so the damped value is the
            // one applied this tick.
            Velocity = HumanMotion.IntegrateLadderSlide(Velocity);
        }

        var destination = new FentaTec.Core.Numerics.Vector3d(
            Position.X + animationDelta.X + Velocity.X,
            Position.Y + animationDelta.Y + Velocity.Y,
            Position.Z + animationDelta.Z + Velocity.Z);
        if (Walls is not null || TerrainWalls is not null)
        {
            // The sweep always runs as not grounded during a ladder slide.
            var sweep = HumanWallSweep.Sweep(Position, destination, false, IsCrouched, _sweepCast ??= SweepCast);
            destination = sweep.Destination;
            TouchedWall = sweep.TouchedWall;
            ApplyOverhangResponse(sweep);
        }
        else
        {
            TouchedWall = false;
        }

        // Settle's descent trace is measured from the position before the move.
        Settle(ref destination, terrain, Position);
        Position = destination;
        return IsGrounded;
    }

    /// <summary>
    /// Restores the ordinary integrator after the final ladder pose. SAVED.CHR carries only
    /// position, yaw and the foot-aligned +0x110 state; FloatingActor's transient velocity and
    /// reset-pose 0x15062 fields are owner physics state, so the floor-sensitive resume begins
    /// at rest instead of carrying descent speed or a previous horizontal slide.
    /// </summary>
    public void EndLadderTraversal()
    {
        Velocity = default;
        InheritedVelocity = default;
        SlopeSlide = default;
        HitShove = default;
        _previousStep = default;
        // No physical impact or leftover wall state resumes from the ladder body. Keep the
        // animation's final lateral root delta and suppress exactly this handoff's ground
        // ray: retail falls only once the subsequent +Z sweep lifts the body airborne.
        TouchedWall = false;
        // No carry is left pending, so no later airborne tick replaces a jump's or a fall's
        // velocity with zero, nor skips gravity a second time.
        _pendingWalkOffVelocity = null;
        // This makes the next airborne Tick skip gravity once, and uses the case checked first in
        // Tick.
        _ladderReleaseTick = true;
    }

    private void ProcessPendingLanding()
    {
        if (_pendingLandingVelocityZ is not { } landingVelocity)
        {
            return;
        }

        _pendingLandingVelocityZ = null;
        // The landing velocity is negative, so subtracting 84.74169 makes it more negative before
        // the damage lookup. The 13 passed to ApplyDirect is used exactly as given.
        var impact = HumanFallDamage.Calculate(landingVelocity - 84.74169f, Health.MaximumHealth);
        Health.ApplyDirect(13, impact.Damage);
        LastFallImpact = impact;
        _fallImpactSink?.Invoke(impact);
    }

    /// <summary>
    /// A sweep stopped by an overhang cancels the vertical velocity, and the horizontal
    /// velocity too when the sweep cancelled the horizontal motion.
    /// </summary>
    private void ApplyOverhangResponse(HumanWallSweepResult sweep)
    {
        if (!sweep.StoppedByOverhang)
        {
            return;
        }

        // A stop by an overhang always zeroes Z. X and Y are cleared only when the sweep also
        // cancelled the horizontal motion.
        var cancelHorizontal = sweep.CancelledHorizontalMotion;
        Velocity = new FentaTec.Core.Numerics.Vector3f(
            cancelHorizontal ? 0f : Velocity.X,
            cancelHorizontal ? 0f : Velocity.Y,
            0f);
    }


    /// <summary>
    /// Advances one update_unit tick from a control sample and the body-animation root motion.
    /// </summary>
    public void Tick(in PlayerCommand command, IGroundHeightField? terrain, FentaTec.Core.Numerics.Vector3f rootDelta)
    {
        // Fall damage recorded at the last landing is applied here, one tick late, before this
        // tick's movement can record a new landing.
        ProcessPendingLanding();

        // Only one of these can apply on a tick. The ladder handoff comes first, and a fresh
        // walk-off carry then waits for a later airborne tick.
        bool ladderRelease = false;
        if (!IsGrounded && _ladderReleaseTick)
        {
            ladderRelease = true;
        }
        else if (!IsGrounded && _pendingWalkOffVelocity is { } carry)
        {
            // The stored carry becomes the first airborne velocity and replaces any inherited
            // carry. ladderRelease then skips gravity for this one tick.
            Velocity = carry;
            _pendingWalkOffVelocity = null;
            InheritedVelocity = default;
            ladderRelease = true;
        }
        // The handoff flag always lasts a single tick, whether or not the body was airborne on it.
        _ladderReleaseTick = false;

        Yaw += command.YawDelta;
        Pitch = System.Math.Clamp(Pitch + command.PitchDelta, -PitchLimit, PitchLimit);

        // The humanoid body height follows retail's shared segmented250 clipping: both stand segments map
        // to y=3877.2 (1617.6 + 879 + 1380.6) and both crouch segments to y=1753.8 in object
        // space, where segmented250 scales the box by size/683, so a 1642-unit
        // bounding box sits at a local y of 1617.6*683/1642=673.335 (standing) or
        // 739.65*683/1642=307.665 (crouching) plus the group position y=3204.195, i.e. the
        // upstream table's object-space feet. The eye stays retail's
        // translated body matrix origin + Move.BBX zOffset, while this collider represents the
        // feet. update_unit_matrix stores compose_xyz_rotation(world_z_yaw, world_x_pitch)
        // followed by the 250 translation in new_root_matrix; the human yaw handler stores
        // asin(z) over cos(clamped negative tilt), and render_unit_matrix uses the new root,
        // so the first-person camera (implicit observer_pitch zero) pitches the full shipped
        // +/-1.553343 rad and yaw about Z alike. Retail's unused projection class rotates
        // pitch about Y — over that axis yaw and pitch commute exactly; the engine's
        // binary reconstruction keeps the independent clamped pitch.
        if (!_stateDriven)
        {
            // State-driven ticks skip this block. TickAnimated has already set IsCrouched and the
            // root height from the animator.
            IsCrouched = command.Crouch;
            _rootHeight = IsCrouched ? CrouchingOriginHeight : StandingOriginHeight;
            _previousRootHeight = _rootHeight;
        }

        // The eye is the current root height plus a fixed offset above it, so a crouch lowers the
        // eye along with the root.
        EyeHeight = _rootHeight + (IsCrouched ? CrouchingEyeOverOrigin : StandingEyeOverOrigin);

        var forward = FacingBasis(Yaw);
        var step = HumanMotion.ApplyRootMotion(rootDelta, in forward, DeltaTranslationScale);
        // The shove is faded before it is added, so a shove added this tick is already damped by
        // the time it moves the body.
        HitShove = FadeHitShove(HitShove);

        var horizontalWanted = new FentaTec.Core.Numerics.Vector3d(
            Position.X + step.X + SlopeSlide.X + HitShove.X,
            Position.Y + step.Y + SlopeSlide.Y + HitShove.Y,
            Position.Z + step.Z + SlopeSlide.Z + HitShove.Z);

        bool leftGround = false;
        TookOffThisTick = false;
        // In state-driven ticks the jump comes only from entering state 28. Otherwise a jump
        // pressed while crouching is ignored.
        var jump = _stateDriven ? _jumpEntered : command.Jump && !command.Crouch;
        if (IsGrounded && jump)
        {
            // Horizontal launch preserves the actual forward momentum (previous step's drift)
            // so a jump mid-run keeps moving in the facing direction; while
            // standing still (no previous motion) it climbs straight up.
            float launchX = 0f;
            float launchY = 0f;
            // Only the horizontal part of the last step sets the launch direction. A zero-length
            // step gives a straight-up jump with no division.
            var stepLength = MathF.Sqrt(_previousStep.X * _previousStep.X + _previousStep.Y * _previousStep.Y);
            if (stepLength > 0f)
            {
                // The jump horizontal speed is constant regardless of the drift's own
                // length (a slow walk gets the same push as a full run).
                launchX = _previousStep.X / stepLength * (float)JumpHorizontalSpeed;
                launchY = _previousStep.Y / stepLength * (float)JumpHorizontalSpeed;
            }

            // Any inherited carry is folded into the launch once and then cleared, so it is not
            // added again on later airborne ticks.
            Velocity = new FentaTec.Core.Numerics.Vector3f(launchX + InheritedVelocity.X, launchY + InheritedVelocity.Y, (float)JumpSpeed + InheritedVelocity.Z);
            InheritedVelocity = default;
            IsGrounded = false;
            leftGround = true;
            TookOffThisTick = true;
        }
        else if (!IsGrounded && !ladderRelease)
        {
            Velocity = HumanMotion.Integrate(Velocity);
            if (AirControlSpeed != 0)
            {
                var airControl = HumanMotion.AirControl(command.Forward, command.Strafe, in forward, (float)AirControlSpeed);
                Velocity = new FentaTec.Core.Numerics.Vector3f(Velocity.X + airControl.X, Velocity.Y + airControl.Y, Velocity.Z + airControl.Z);
            }
        }

        // Velocity is added only while airborne. A grounded body moves only by root motion, slope
        // slide and shove.
        if (!IsGrounded)
        {
            horizontalWanted = new FentaTec.Core.Numerics.Vector3d(
                horizontalWanted.X + Velocity.X,
                horizontalWanted.Y + Velocity.Y,
                horizontalWanted.Z + Velocity.Z);
        }

        // A positive heightDelta means the root dropped since last tick (stand to crouch lowers it
        // by 3877.2 - 1753.8 = 2123.4), so both ends of the sweep are lifted by it.
        var heightDelta = _previousRootHeight - _rootHeight;
        var start = new FentaTec.Core.Numerics.Vector3d(Position.X, Position.Y, Position.Z + heightDelta);
        var destination = new FentaTec.Core.Numerics.Vector3d(horizontalWanted.X, horizontalWanted.Y, horizontalWanted.Z + heightDelta);
        if (Walls is not null || TerrainWalls is not null)
        {
            var sweep = HumanWallSweep.Sweep(start, destination, IsGrounded, IsCrouched, _sweepCast ??= SweepCast);
            destination = sweep.Destination;
            TouchedWall = sweep.TouchedWall;
            ApplyOverhangResponse(sweep);
        }
        else
        {
            TouchedWall = false;
        }

        // These are read before Settle, because Settle can set IsGrounded and zero Velocity.Z on
        // landing.
        var wasAirborne = !IsGrounded;
        var verticalVelocity = Velocity.Z;

        // The descent trace in Settle needs the lifted start, not the old Position, so a
        // root-height change is not taken for a fall.
        Settle(ref destination, terrain, start);
        // A positive value means the body went down this tick. Its size is compared against a
        // quarter of the current fall speed.
        SlowHeldUpFall(start.Z - destination.Z);

        // Humans are mutually solid (retail human-to-human collision: ASM facts F.22 f).
        if (OtherHumans?.Invoke() is { } others)
        {
            destination = HumanSeparation.Resolve(start, destination, others);
        }

        UnderRoof = ProbeRoof(destination);

        // A landing stops the body and drops the remaining shove; the fall damage for a
        // downward landing velocity is applied at the start of the next tick.
        if (wasAirborne && IsGrounded)
        {
            Velocity = default;
            HitShove = default;
            // An upward or zero Z velocity at contact, such as landing on a rising step, causes no
            // fall damage.
            if (verticalVelocity < 0f)
            {
                _pendingLandingVelocityZ = verticalVelocity;
            }
        }
        else if (!wasAirborne && !IsGrounded)
        {
            _pendingWalkOffVelocity = new FentaTec.Core.Numerics.Vector3f(step.X + InheritedVelocity.X, step.Y + InheritedVelocity.Y, InheritedVelocity.Z);
        }

        // Slope slide grows only while grounded, and is damped every tick so it dies out once the
        // body is airborne.
        SlopeSlide = HumanSlopeSlide.Damp(HumanSlopeSlide.Accumulate(SlopeSlide, IsGrounded ? GroundNormal : null));
        _previousStep = step;
        // _previousRootHeight is updated last so that next tick's heightDelta measures only the
        // change between ticks.
        _previousRootHeight = _rootHeight;
        Position = destination;
    }

    /// <summary>
    /// Advances one update_unit tick with the SHARED body trees that own the model: the validated
    /// transaction matrix selects Idle1/Walk1/No_Run1/No_Move1/Crouch_*, and the same evaluated
    /// root delta and box height drive retail segmented250's root and collision. (9B7B25,
    /// 062022, 0D9054, 0CB12B): a state change is installed via the body-animation
    /// writer and advances one frame per fixed 62.5 FPS tick.
    /// </summary>
    public void TickAnimated(in PlayerCommand command, IGroundHeightField? terrain, HumanLocomotionAnimator animator)
    {
        ArgumentNullException.ThrowIfNull(animator);
        var current = animator.State;
        var next = HumanBodyStateMachine.Next(current, InputWord(in command), command.Jump);
        // The flag is true only on the tick that installs state 28. Tick reads it as the jump
        // request.
        _jumpEntered = false;
        // Retail never re-inits an equal transaction: the transition matrix's tolerant
        // matrix-match test keeps the live clip on the same cell, and the group entry's refresh
        // relation recomputes only the stored rate. A same-tree no-op is therefore always
        // equal, so it cannot install a phase reset (retail int equality is
        // exact, and SetMatrix is always called with exact int-converted words).
        // The first ticks fix a spawn/restore state that is not M00 (the 3B06F1
        // carrier recipe: opcode 1204 spawn_car_double, then 1207 switch_car_double) —
        // on their own fresh phase like the same-tree install above.
        if (next != current || !animator.HasStarted)
        {
            // Transition legs use the independent 4:1 blend only after the
            // establishment above; corrupt clipping reference indexes revert to ordinary install.
            animator.Play(next,
                HumanBodyStateMachine.BlendFor(next, current),
                HumanBodyStateMachine.KeepsPhase(next, current));
            IsCrouched = HumanBodyStateMachine.Crouches(next);
            if (next == 28)
            {
                // Retail stores 0.4 f16 [0x3666] in the ordinary source-row scalar slot just before
                // the transition transaction. At an empty descent body this exact value truncates
                // to zero-frame body-animation speed, while the independent header scale remains 1.0.
                animator.SetSpeed(0.4f);
                _jumpEntered = true;
            }
        }

        var rootDelta = animator.Advance();
        // Without a clip, the root height jumps straight to the fixed standing or crouching value.
        // It is also copied to the previous height so no heightDelta shifts the sweep.
        _rootHeight = (!animator.HasClip) ? IsCrouched ? CrouchingOriginHeight : StandingOriginHeight : animator.RootHeight;
        if (!animator.HasClip)
        {
            _previousRootHeight = _rootHeight;
        }

        // The evaluated transform translation is SHARED across every clip: the one-frame
        // bundles carry identical root positions t=(-13, -256, 879/-440) across all
        // states, so the walk/run control clips animate pelvis detail only.

        _stateDriven = true;
        // The try/finally clears _stateDriven even if Tick throws, so a later plain Tick call
        // reads the command's crouch and jump again.
        try
        {
            Tick(in command, terrain, rootDelta);
        }
        finally
        {
            _stateDriven = false;
        }
    }

    /// <summary>
    /// The body-transaction word for the current input: the retail humanoid state mask at
    /// FUN_00424990 (bit0 root air clearance, bit1 forward, bit2 backward, bit3 right,
    /// bit4 left, bit5 Run clear, bit6 C-key clear) plus the two controller
    /// pressure bits fixed true in retail (+0xF8 down, +0x16DC spit-toggle edge).
    /// </summary>
    private HumanMotionState InputWord(in PlayerCommand command)
    {
        HumanMotionState word = HumanMotionState.None;
        if (IsGrounded)
        {
            // The "stand under an overhang" bit is the humanoid RAY downward
            // (FUN_000F84A0). Retail never sets it while airborne, so the same must hold here:
            // the roof now stops ALL vertical motion, so a humanoid sheltering under a ceiling
            // gets pinned airborne in it instead of landing and walking out.
            word |= HumanMotionState.OnGround;
        }

        if (UnderRoof)
        {
            word |= HumanMotionState.UnderRoof;
        }

        if (!command.Run)
        {
            word |= HumanMotionState.Walking;
        }

        if (command.Crouch)
        {
            word |= HumanMotionState.Crouch;
        }

        if (command.Forward > 0f)
        {
            word |= HumanMotionState.MoveForward;
        }
        else if (command.Forward < 0f)
        {
            word |= HumanMotionState.MoveBackward;
        }

        if (command.Strafe > 0f)
        {
            word |= HumanMotionState.MoveRight;
        }
        else if (command.Strafe < 0f)
        {
            word |= HumanMotionState.MoveLeft;
        }

        return word;
    }

    /// <summary>
    /// Nearest hit across the level wall caster and the terrain caster (retail
    /// octant CCD spans units and terrain fragments in one tree).
    /// </summary>
    private bool SweepCast(FentaTec.Core.Numerics.Vector3d origin, FentaTec.Core.Numerics.Vector3d end, out WorldRayHit hit)
    {
        hit = default;
        // When both casters hit, the nearer hit wins. A terrain hit replaces a wall hit only when
        // it is strictly closer.
        var hasHit = Walls is not null && Walls(origin, end, out hit);
        if (TerrainWalls is not null && TerrainWalls(origin, end, out var terrainHit)
            && (!hasHit || terrainHit.Distance < hit.Distance))
        {
            hit = terrainHit;
            return true;
        }
        return hasHit;
    }

    /// <summary>
    /// Retail crouch roof probe (FUN_00433F00 answer[2,3]): ray up over the body extent;
    /// true while a ceiling is closer than the body height. World Z-up convention: the hit
    /// faces down (normal Z &lt; 0) and the ceiling must rise above the feet.
    /// </summary>
    private bool ProbeRoof(FentaTec.Core.Numerics.Vector3d feet)
    {
        if (Walls is null)
        {
            return false;
        }

        // The probe starts at the root height above the feet. The ceiling distance passed on is
        // measured from the feet.
        var from = new FentaTec.Core.Numerics.Vector3d(feet.X, feet.Y, feet.Z + _rootHeight);
        var to = new FentaTec.Core.Numerics.Vector3d(from.X, from.Y, from.Z + RoofProbeUnits);
        // Only a surface facing down (normal Z < 0) counts as a roof. Other hits along the upward
        // ray are ignored.
        if (Walls(from, to, out var hit) && hit.Normal.Z < 0f)
        {
            return HumanGroundQuery.IsUnderRoof(hit.Position.Z - feet.Z);
        }
        return false;
    }

    private static FentaTec.Core.Numerics.Matrix3f FacingBasis(float yaw)
    {
        var cosYaw = MathF.Cos(yaw);
        var sinYaw = MathF.Sin(yaw);
        // Rows are (cos, sin, 0) and (-sin, cos, 0). For yaw 0, forward is +X and left is +Y.
        return Matrix3f.FromRows(new Vector3f(cosYaw, sinYaw, 0f), new Vector3f(-sinYaw, cosYaw, 0f), new Vector3f(0f, 0f, 1f));
    }

    /// <summary>
    /// Probes the floor under the new position with blocking walls and terrain; lands or
    /// leaves the ground, snapping upward, never downward mid-fall.
    /// </summary>
    private void Settle(ref FentaTec.Core.Numerics.Vector3d position, IGroundHeightField? terrain, FentaTec.Core.Numerics.Vector3d movementStart)
    {
        var probeOriginZ = position.Z + HumanGroundQuery.ProbeOrigin(IsCrouched);

        // Floor scan order: the traced terrain descent of a falling body, then the terrain
        // drop when nothing was traced, then the downward wall ray (the higher floor wins).
        // The terrain drop replaces that floor when it lies closer to the probe origin;
        // sloped infrastructure is queried last, only when no floor was found at all.
        var hasRaisedGround = false;
        var raisedHeight = double.NegativeInfinity;
        FentaTec.Core.Numerics.Vector3f raisedNormal = default;

        // The descent trace runs only for an airborne body that moved down this tick, and only
        // accepts a surface facing up.
        if (terrain is not null && !IsGrounded && position.Z < movementStart.Z
            && terrain.TryTraceDescent(movementStart, position, out var traced) && traced.NormalZ > 0)
        {
            hasRaisedGround = true;
            raisedHeight = traced.Height;
            raisedNormal = new FentaTec.Core.Numerics.Vector3f((float)traced.NormalX, (float)traced.NormalY, (float)traced.NormalZ);
        }

        var hasSlopedSecond = false;
        var slopedSecondHeight = double.NegativeInfinity;
        FentaTec.Core.Numerics.Vector3f slopedSecondNormal = default;
        // The plain terrain drop is tried only when the descent trace found nothing.
        if (terrain is not null && !hasRaisedGround
            && terrain.TryDrop(position.X, position.Y, probeOriginZ, InteractionSnapSearchUnits, false, out var dropped))
        {
            hasSlopedSecond = true;
            slopedSecondHeight = dropped.Height;
            slopedSecondNormal = new FentaTec.Core.Numerics.Vector3f((float)dropped.NormalX, (float)dropped.NormalY, (float)dropped.NormalZ);
        }

        if (Walls is not null)
        {
            var from = new FentaTec.Core.Numerics.Vector3d(position.X, position.Y, probeOriginZ);
            var to = new FentaTec.Core.Numerics.Vector3d(position.X, position.Y, probeOriginZ - 16385d);
            if (Walls(from, to, out var hit))
            {
                // The wall ray below the probe origin replaces an earlier floor only when it lies
                // higher.
                if (!hasRaisedGround || hit.Position.Z > raisedHeight)
                {
                    hasRaisedGround = true;
                    raisedHeight = hit.Position.Z;
                    raisedNormal = hit.Normal;
                }
            }
        }

        if (hasSlopedSecond)
        {
            // The terrain drop wins when its height lies closer to the probe origin than the floor
            // chosen so far, even if that floor is higher.
            if (!hasRaisedGround || System.Math.Abs(probeOriginZ - slopedSecondHeight) < System.Math.Abs(probeOriginZ - raisedHeight))
            {
                hasRaisedGround = true;
                raisedHeight = slopedSecondHeight;
                raisedNormal = slopedSecondNormal;
            }
        }

        // Sloped infrastructure has the third and lowest FloatingActor band, queried only
        // when no earlier probe produced a floor.
        if (terrain is not null && !hasRaisedGround
            && terrain.TryDrop(position.X, position.Y, probeOriginZ, InteractionSnapSearchUnits, true, out var infrastructure))
        {
            hasRaisedGround = true;
            raisedHeight = infrastructure.Height;
            raisedNormal = new FentaTec.Core.Numerics.Vector3f((float)infrastructure.NormalX, (float)infrastructure.NormalY, (float)infrastructure.NormalZ);
        }

        // When no floor is found, the body goes airborne with no normal and its position is left
        // unchanged.
        if (!hasRaisedGround)
        {
            IsGrounded = false;
            GroundNormal = null;
            return;
        }

        // Retail's +0x110 FloatingActor postcondition supplies only a flag;
        // it does not back up position along the current vertical velocity. The step-down
        // budget is the written 36.85 units/sec ambient/slide value for traveling bodies. A
        // stationary grounded body is normally exactly contact-resolved and
        // receives none of that budget.
        var slopeInteraction = IsGrounded && (SlopeSlide.X != 0f || SlopeSlide.Y != 0f);
        var stepDownBudget = HumanGroundQuery.StepDownBudget(IsGrounded, slopeInteraction);
        // Snapping only happens upward or within the budget below. A body higher above the floor
        // than the budget stays airborne.
        if (position.Z <= raisedHeight + stepDownBudget)
        {
            position = new FentaTec.Core.Numerics.Vector3d(position.X, position.Y, raisedHeight);
            Velocity = new FentaTec.Core.Numerics.Vector3f(Velocity.X, Velocity.Y, 0f);
            IsGrounded = true;
            GroundNormal = raisedNormal;
        }
        else
        {
            IsGrounded = false;
            GroundNormal = null;
        }
    }

    /// <summary>
    /// Retail <c>player_control_task</c> calls <c>slow_down_falling_players</c> once per
    /// control tick: when the tick's first-order descent falls more than a quarter of the
    /// current fall velocity and the body is still descending, a held-UP freefall three
    /// ticks running is clamped to <c>abs(descent)</c> (decelerating it toward a terminal
    /// pace ~4×, which is how holding Up while jump-falling visibly slows in retail).
    /// The bit-0 release branch clears the counter.
    /// </summary>
    private void SlowHeldUpFall(double descended)
    {
        // Any tick that is grounded, rising, or descending by at least a quarter of the fall speed
        // resets the counter. For example, Velocity.Z = -40 needs less than 10 units of descent to
        // count.
        if (IsGrounded || Velocity.Z >= 0f || descended >= -Velocity.Z * HeldUpFallShare)
        {
            _heldUpFallTicks = 0;
            return;
        }

        if (++_heldUpFallTicks >= HeldUpFallTicks)
        {
            // From the third tick in a row, the fall speed is set to the actual descent, never
            // negative. For example, a 6-unit descent gives Velocity.Z = -6.
            Velocity = new FentaTec.Core.Numerics.Vector3f(Velocity.X, Velocity.Y, -(float)System.Math.Max(0d, descended));
        }
    }

    private int _heldUpFallTicks;

    /// <summary>Homing collision shell height (perseus_form, GUN.BBX; collision masks 8000000/8100400).</summary>
    public const double PlacementSearchUnits = 2_048_000;

    /// <summary>retail 5.5% homing shell height (interaction world, ASM draw908_action 3B5BF3).</summary>
    public const double InteractionSnapSearchUnits = 4_096_000;

    /// <summary>
    /// Grounds the humanoid for an interactive placement (pickup, checkpoint restore) with
    /// retail's 5.5% eighth-step homing snap (pickup callers pass searchUnits = 1/0.055;
    /// checkpoint-class callers 1/0.0275 — Ghidra V0 7f380b3): neighbouring floors and
    /// gantry bridges adopt to 127.5 root units, a higher one aborts the candidate. The
    /// fixed 16...4096 Z-click seed is descent-capable (ground_below's downward feeder, not
    /// tpav_do_height's bounded 24/48-unit connection step) so we use searchUnits as is.
    /// </summary>
    public bool SnapInteractionToGround(IGroundHeightField? terrain) => PlaceOnGround(terrain, InteractionSnapSearchUnits);

    /// <summary>
    /// Places the humanoid after a settled ISF replacement (FUN_004FD4D0 writes +0x110 add=no;
    /// raycast_send 383B70, fired by FUN_004015E0/FUN_0040E6F0 from FUN_004F8D20): a restored
    /// player homes onto the new ISF's 1.0-unit surface at the 11% homing shell
    /// instead of finding its old floor 10470 units later.
    /// </summary>
    public bool PlaceOnGround(IGroundHeightField? terrain) => PlaceOnGround(terrain, PlacementSearchUnits);

    /// <summary>
    /// Shared homing placement: terrain samples stepping down from the probe origin, then a
    /// downward wall ray over the same range (the higher floor wins), then a terrain drop.
    /// </summary>
    private bool PlaceOnGround(IGroundHeightField? terrain, double searchUnits)
    {
        // An interactive placement cancels any pending walk-off carry.
        _pendingWalkOffVelocity = null;
        // Probing starts 1638.4 units above the feet, so a floor slightly above the current feet
        // is still found.
        var centreZ = Position.Z + 1638.4;
        var lowerZ = centreZ - searchUnits;
        var hasGround = false;
        var height = double.NegativeInfinity;

        // Terrain is sampled in 16385-unit steps down to lowerZ, and the first hit found (the
        // highest) is used.
        for (var z = centreZ; terrain is not null && z > lowerZ; z -= 16385d)
        {
            if (terrain.TryGetGround(Position.X, Position.Y, z, out var ground))
            {
                height = ground.Height;
                hasGround = true;
                break;
            }
        }

        if (Walls is not null)
        {
            var from = new FentaTec.Core.Numerics.Vector3d(Position.X, Position.Y, centreZ);
            var to = new FentaTec.Core.Numerics.Vector3d(Position.X, Position.Y, lowerZ);
            // A wall hit is used only when it is higher than the terrain ground already found.
            if (Walls(from, to, out var hit) && (!hasGround || hit.Position.Z > height))
            {
                height = hit.Position.Z;
                hasGround = true;
            }
        }

        if (!hasGround && terrain is not null)
        {
            // Last resort: drop onto the terrain from the probe origin.
            if (terrain.TryDrop(Position.X, Position.Y, centreZ, InteractionSnapSearchUnits, true, out var seed))
            {
                height = seed.Height;
                hasGround = true;
            }
        }

        if (!hasGround)
        {
            return false;
        }

        // Placement sets height, velocity and grounding only. Any pending walk-off carry was
        // already cleared above. Slide, shove and GroundNormal are left as they were.
        Position = new FentaTec.Core.Numerics.Vector3d(Position.X, Position.Y, height);
        Velocity = default;
        IsGrounded = true;
        return true;
    }
}
