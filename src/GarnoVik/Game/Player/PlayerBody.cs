/*
 * Simulates the player's human body one tick at a time. Root motion, look and stance input, jumps,
 * gravity and air control move a destination, which is swept against the world and terrain casts
 * and then settled onto the highest ground found below it. TickAnimated picks a locomotion state,
 * advances the animator and calls Tick with its root delta. While it does, a state-driven flag
 * makes Tick take crouch, root height and jump from the animator instead of the command. State
 * carries across ticks through pending fields: a landing's fall velocity becomes damage at the
 * start of the next Tick, and a walk-off's momentum becomes the first airborne tick's velocity. A
 * separate static class declares the cheat console variables.
 */
using System;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Player;

/// <summary>
/// The player's human movement body. It is driven by root motion and player
/// commands, and is subject to gravity and the world's surfaces.
/// </summary>
public sealed class PlayerBody
{
    /// <summary>
    /// Each eye height is the matching origin height plus eye-over-origin, as EyeHeight is computed
    /// in Tick: standing 3877.2 + 2826.24 = 6703.44, and crouching 1753.8 + 1433.6 = 3187.4, up to
    /// floating-point rounding.
    /// </summary>
    public const double StandingEyeHeight = 6703.44;
    public const double CrouchingEyeHeight = 3187.3999999999996;
    public const double StandingEyeOverOrigin = 2826.24;
    public const double CrouchingEyeOverOrigin = 1433.6;
    public const double CrouchingOriginHeight = 1753.8;
    public const double StandingOriginHeight = 3877.2;
    /// <summary>
    /// Depth below the start point that PlaceOnGround searches. It steps down in 16385-unit probes,
    /// so this value gives 125 terrain probes.
    /// </summary>
    public const double PlacementSearchUnits = 2048000d;
    /// <summary>
    /// The deeper search used by SnapInteractionToGround. With 16385-unit steps it gives 250
    /// terrain probes.
    /// </summary>
    public const double InteractionSnapSearchUnits = 4096000d;
    public const string JumpSoundName = "jump_1";
    public const float PitchLimit = 1.553343f;
    public const float HitShoveUnitsPerTick = 189.62962f;
    /// <summary>
    /// Length of the upward cast ProbeRoof makes from the origin height.
    /// </summary>
    private const double RoofProbeUnits = 8192d;

    /// <summary>
    /// Current height of the origin above the feet. In a state-driven tick it comes from the
    /// animator clip; otherwise it comes from the stance.
    /// </summary>
    private double _rootHeight = StandingOriginHeight;
    /// <summary>
    /// Root height from the previous tick. Tick shifts the sweep start and end by the difference
    /// between this and _rootHeight, so the origin stays at the same world height when the root
    /// height changes.
    /// </summary>
    private double _previousRootHeight = StandingOriginHeight;
    /// <summary>
    /// Downward vertical velocity recorded on landing. It is turned into fall damage at the start
    /// of the following Tick, then cleared.
    /// </summary>
    private float? _pendingLandingVelocityZ;
    /// <summary>
    /// True only while TickAnimated is inside its call to Tick. It makes Tick take crouch, root
    /// height and jump from the animator rather than from the command.
    /// </summary>
    private bool _stateDriven;
    /// <summary>
    /// Set only on the TickAnimated call that enters state 28, and cleared at the start of every
    /// such call, so the jump request lasts one tick.
    /// </summary>
    private bool _jumpEntered;

    /// <summary>
    /// Horizontal momentum kept from a ledge walk-off, applied as the body's
    /// velocity on the first airborne tick.
    /// </summary>
    private Vector3f? _pendingWalkOffVelocity;

    /// <summary>
    /// True on the tick after a ladder was released, so the body starts its fall
    /// without integrating gravity or air control on that tick.
    /// </summary>
    private bool _ladderReleaseTick;

    /// <summary>
    /// Last tick's root-motion step. Only its horizontal direction is used, to aim a jump's
    /// horizontal velocity.
    /// </summary>
    private Vector3f _previousStep;
    private Action<HumanFallImpact> _fallImpactSink;
    /// <summary>
    /// Created on first use and reused afterwards, so each sweep does not allocate a new delegate
    /// over SweepCast.
    /// </summary>
    private WorldRayCast _sweepCast;

    /// <summary>
    /// Movement parameters of the player's human body. When null, built-in
    /// defaults are used for jump and movement speeds.
    /// </summary>
    public HumanPlayerParameters Parameters { get; set; }

    /// <summary>
    /// Replace the body's health record and reapply the active health cheats.
    /// </summary>
    public void UseHealth(HumanHealth health)
    {
        // The new record carries its own base maximum, so the cheat multiplier and invulnerability
        // have to be applied to it again.
        ArgumentNullException.ThrowIfNull(health);
        Health = health;
        ApplyHealthCheats();
    }

    /// <summary>
    /// Apply the active player cheat options, including the maximum health
    /// multiplier and infinite health. No-op when unchanged.
    /// </summary>
    public void ApplyCheats(PlayerCheatOptions cheats)
    {
        // Uses the type's equality. When the options are equal, health is not rescaled again.
        if (cheats == Cheats)
            return;

        Cheats = cheats;
        ApplyHealthCheats();
    }

    /// <summary>The active cheat options; <see cref="PlayerCheatOptions.Retail"/> when none are active.</summary>
    public PlayerCheatOptions Cheats { get; private set; } = PlayerCheatOptions.Retail;

    private void ApplyHealthCheats()
    {
        // Scales from the base maximum rather than the current maximum, so repeated calls do not
        // compound: base 100 with multiplier 3 gives 300 each time.
        Health.RescaleMaximumHealth(Health.BaseMaximumHealth * Cheats.HealthMultiplier);
        Health.Invulnerable = Cheats.InfiniteHealth;
    }

    /// <summary>
    /// Starts with a record built from the player hit-zone table. UseHealth replaces it.
    /// </summary>
    public HumanHealth Health { get; private set; } = new(HumanHitZoneTable.Player);
    public HumanDamageFlash DamageFlash { get; } = new();

    /// <summary>The outcome of the most recent landing, if any.</summary>
    public HumanFallImpact? LastFallImpact { get; private set; }

    /// <summary>Set when the body jumped off the ground this tick.</summary>
    public bool TookOffThisTick { get; private set; }

    /// <summary>Receive each landing's fall impact.</summary>
    public void SetFallImpactSink(Action<HumanFallImpact> sink)
    {
        _fallImpactSink = sink;
    }

    /// <summary>
    /// Defaults to 1024 when no parameters are set. With a jump multiplier of 2 this gives 2048
    /// units per tick upward at take-off.
    /// </summary>
    public double JumpSpeed =>
        (Parameters?.JumpVerticalSpeed ?? 1024d) * Cheats.JumpMultiplier;

    public double AirControlSpeed =>
        (Parameters?.AirControlSpeed ?? 0.5 * HumanPlayerParameters.UnitsPerTickPerKilometrePerHour) * Cheats.SpeedMultiplier;

    public double JumpHorizontalSpeed =>
        (Parameters?.JumpHorizontalSpeed ?? 17.5 * HumanPlayerParameters.UnitsPerTickPerKilometrePerHour) * Cheats.SpeedMultiplier;

    /// <summary>
    /// Scales root motion in Tick. The default 1.75 with a speed multiplier of 2 gives 3.5.
    /// </summary>
    public float DeltaTranslationScale =>
        (Parameters?.DeltaTranslationScale ?? 1.75f) * Cheats.SpeedMultiplier;

    /// <summary>The position of the player's feet.</summary>
    public Vector3d Position { get; set; }

    public float Yaw { get; set; }

    public float Pitch { get; set; }

    public Vector3f Velocity { get; private set; }

    /// <summary>Set when the player's feet have touched ground this tick.</summary>
    public bool IsGrounded { get; private set; }

    public bool IsCrouched { get; private set; }

    /// <summary>Set when this tick's sweep came against a surface it could not climb or slide off.</summary>
    public bool TouchedWall { get; private set; }

    /// <summary>
    /// Velocity carried over from outside the body, added to the next jump or
    /// ledge walk-off.
    /// </summary>
    public Vector3f InheritedVelocity { get; set; }

    /// <summary>World geometry ray cast used for wall sweeps, ground and roof probes.</summary>
    public WorldRayCast Walls { get; set; }

    /// <summary>Terrain ray cast used alongside <see cref="Walls"/> for wall sweeps.</summary>
    public WorldRayCast TerrainWalls { get; set; }

    /// <summary>Accumulated sideways slide from sustained contact with a steep surface.</summary>
    public Vector3f SlopeSlide { get; private set; }

    /// <summary>
    /// Sideways push from a non-lethal hit, damped each tick.
    /// </summary>
    public Vector3f HitShove { get; private set; }

    /// <summary>
    /// Unit normal of the ground under the player's feet found by the terrain
    /// and world-mesh queries, or null when no ground is under the player.
    /// </summary>
    public Vector3f? GroundNormal { get; private set; }

    /// <summary>Fold a non-lethal hit's push into the running shove, both axes.</summary>
    public void AddHitShove(float x, float y)
    {
        // Z is left unchanged, so a hit only pushes horizontally. Tick damps the shove before
        // adding it to the destination.
        HitShove = new Vector3f(HitShove.X + x, HitShove.Y + y, HitShove.Z);
    }

    /// <summary>Set when the player's head is sheltered by something overhead (see <see cref="HumanGroundQuery.IsUnderRoof"/>).</summary>
    public bool UnderRoof { get; private set; }

    /// <summary>
    /// The height of the eye above the feet, from the current root height and
    /// stance.
    /// </summary>
    public double EyeHeight { get; private set; } = StandingEyeHeight;

    /// <summary>
    /// EyeHeight is refreshed only inside Tick, so after a stance change this reflects the new
    /// stance from the next Tick on.
    /// </summary>
    public Vector3d Eye => new(Position.X, Position.Y, Position.Z + EyeHeight);

    /// <summary>
    /// Unlike Eye, this uses the raw root height, which the animator may drive directly.
    /// </summary>
    public Vector3d Origin => new(Position.X, Position.Y, Position.Z + _rootHeight);

    /// <summary>Start falling from the end of a vault, keeping its last horizontal root motion.</summary>
    public void BeginFallFromVault(Vector3d origin, Vector3d lastRootDelta)
    {
        // Reuses the ladder reset to clear velocity, pending landing and grounding. The pending
        // walk-off must be set after this call, because the reset also clears it.
        BeginLadderTraversal();
        // The vault supplies an origin, so the standing origin height is subtracted to get the
        // feet position.
        Position = new Vector3d(origin.X, origin.Y, origin.Z - StandingOriginHeight);
        // Only horizontal root motion is kept. Because IsGrounded is now false, the next Tick uses
        // this as its velocity instead of integrating gravity on that tick.
        _pendingWalkOffVelocity = new Vector3f((float)lastRootDelta.X, (float)lastRootDelta.Y, 0f);
    }

    public void BeginLadderTraversal()
    {
        // Dropping the pending landing means a fall that ends on a ladder causes no fall damage on
        // the next Tick.
        _pendingLandingVelocityZ = null;
        _pendingWalkOffVelocity = null;
        Velocity = default;
        InheritedVelocity = default;
        SlopeSlide = default;
        HitShove = default;
        _previousStep = default;
        GroundNormal = null;
        IsGrounded = false;
        TouchedWall = false;
    }

    /// <summary>Slide down a ladder by one tick; returns whether the body reached the ground.</summary>
    public bool TickLadderSlide(IGroundHeightField terrain, Vector3d animationDelta)
    {
        // Velocity is integrated by the ladder-slide rule rather than by normal gravity, and then
        // added to the animation delta.
        Velocity = HumanMotion.IntegrateLadderSlide(Velocity);
        Vector3d destination = new(
            Position.X + animationDelta.X + Velocity.X,
            Position.Y + animationDelta.Y + Velocity.Y,
            Position.Z + animationDelta.Z + Velocity.Z);

        if (Walls != null || TerrainWalls != null)
        {
            // Passes grounded as false, so the sweep treats the body as airborne while it slides.
            HumanWallSweepResult sweep = HumanWallSweep.Sweep(
                Position, destination, false, IsCrouched, _sweepCast ??= new WorldRayCast(SweepCast), 0d);
            destination = sweep.Destination;
            TouchedWall = sweep.TouchedWall;
            ApplyOverhangResponse(sweep);
        }
        else
        {
            TouchedWall = false;
        }

        // Settling from the current position lets a descent trace catch ground crossed this tick.
        // No landing is recorded here, so a ladder slide never queues fall damage.
        Settle(ref destination, terrain, Position);
        Position = destination;
        return IsGrounded;
    }

    public void EndLadderTraversal()
    {
        // IsGrounded and GroundNormal are left as they are. If the body is still grounded, the
        // next Tick simply drops the release flag.
        Velocity = default;
        InheritedVelocity = default;
        SlopeSlide = default;
        HitShove = default;
        _previousStep = default;
        TouchedWall = false;
        // The release flag makes the next Tick start a fall from rest without integrating
        // gravity.
        _pendingWalkOffVelocity = null;
        _ladderReleaseTick = true;
    }

    public void Tick(in PlayerCommand command, IGroundHeightField terrain, Vector3f rootDelta)
    {
        // Runs before anything else, so damage from last tick's landing is applied before this
        // tick's movement.
        ProcessPendingLanding();

        bool resumedFall = false;
        // The flag is consumed on every Tick, even when grounded, so a stale release cannot affect
        // a later fall.
        bool ladderRelease = _ladderReleaseTick;
        _ladderReleaseTick = false;
        if (!IsGrounded && ladderRelease)
        {
            // A resumed fall skips gravity and air control this tick but still moves by the
            // current velocity, which is zero after a ladder release.
            resumedFall = true;
        }
        else if (!IsGrounded && _pendingWalkOffVelocity is { } walkOff)
        {
            // Inherited velocity is cleared here because it was already folded into the walk-off
            // velocity when the walk-off was recorded.
            Velocity = walkOff;
            _pendingWalkOffVelocity = null;
            InheritedVelocity = default;
            resumedFall = true;
        }

        Yaw += command.YawDelta;
        // Pitch is clamped symmetrically, while yaw accumulates without wrapping.
        Pitch = Math.Clamp(Pitch + command.PitchDelta, -PitchLimit, PitchLimit);
        if (!_stateDriven)
        {
            IsCrouched = command.Crouch;
            _rootHeight = IsCrouched ? CrouchingOriginHeight : StandingOriginHeight;
            // Command-driven stance changes take effect at once, with no root shift, because both
            // heights are set to the same value.
            _previousRootHeight = _rootHeight;
        }

        EyeHeight = _rootHeight + (IsCrouched ? CrouchingEyeOverOrigin : StandingEyeOverOrigin);

        // For yaw 0 the basis is the identity. For yaw π/2 its rows are (0,1,0) and (−1,0,0).
        Matrix3f facing = FacingBasis(Yaw);
        Vector3f step = HumanMotion.ApplyRootMotion(rootDelta, in facing, DeltaTranslationScale, false);
        // The shove is damped before it moves the body, so a fresh hit already acts at its damped
        // strength on this tick.
        HitShove = HumanSlopeSlide.Damp(HitShove);
        // Root motion contributes only horizontally. Vertical movement comes from the slope slide,
        // the shove and, when airborne, the velocity.
        Vector3d destination = new(
            Position.X + step.X + SlopeSlide.X + HitShove.X,
            Position.Y + step.Y + SlopeSlide.Y + HitShove.Y,
            Position.Z + SlopeSlide.Z + HitShove.Z);

        bool tookOff = false;
        TookOffThisTick = false;
        // A state-driven tick jumps only on the tick state 28 was entered. A command-driven tick
        // refuses a jump while crouch is held.
        bool jump = _stateDriven ? _jumpEntered : command.Jump && !command.Crouch;
        if (IsGrounded && jump)
        {
            float jumpX = 0f;
            float jumpY = 0f;
            // Example: a previous step of (3,4) has length 5, so the jump's horizontal velocity is
            // 0.6 and 0.8 times JumpHorizontalSpeed. A zero step gives a purely vertical jump.
            float stepLength = MathF.Sqrt(_previousStep.X * _previousStep.X + _previousStep.Y * _previousStep.Y);
            if (stepLength > 0f)
            {
                jumpX = _previousStep.X / stepLength * (float)JumpHorizontalSpeed;
                jumpY = _previousStep.Y / stepLength * (float)JumpHorizontalSpeed;
            }

            Velocity = new Vector3f(
                jumpX + InheritedVelocity.X,
                jumpY + InheritedVelocity.Y,
                (float)JumpSpeed + InheritedVelocity.Z);
            InheritedVelocity = default;
            // Clearing IsGrounded here makes the airborne branch below add the take-off velocity
            // this tick, without integrating gravity first.
            IsGrounded = false;
            tookOff = true;
            TookOffThisTick = true;
        }

        if (!IsGrounded)
        {
            // On the take-off tick and on a resumed-fall tick the velocity is used as set, without
            // gravity or air control.
            if (!tookOff && !resumedFall)
            {
                Velocity = HumanMotion.Integrate(Velocity);
                if (AirControlSpeed != 0d)
                {
                    Vector3f control = HumanMotion.AirControl(command.Forward, command.Strafe, in facing, (float)AirControlSpeed);
                    Velocity = new Vector3f(Velocity.X + control.X, Velocity.Y + control.Y, Velocity.Z + control.Z);
                }
            }

            destination = new Vector3d(destination.X + Velocity.X, destination.Y + Velocity.Y, destination.Z + Velocity.Z);
        }

        // Example: going from standing 3877.2 to crouching 1753.8 shifts the start and destination
        // up by 2123.4. Position plus the new root height then equals the old origin height.
        double rootShift = _previousRootHeight - _rootHeight;
        Vector3d start = new(Position.X, Position.Y, Position.Z + rootShift);
        destination = new Vector3d(destination.X, destination.Y, destination.Z + rootShift);
        if (Walls != null || TerrainWalls != null)
        {
            HumanWallSweepResult sweep = HumanWallSweep.Sweep(
                start, destination, IsGrounded, IsCrouched, _sweepCast ??= new WorldRayCast(SweepCast), 0d);
            destination = sweep.Destination;
            TouchedWall = sweep.TouchedWall;
            ApplyOverhangResponse(sweep);
        }
        else
        {
            TouchedWall = false;
        }

        bool wasAirborne = !IsGrounded;
        // Captured before Settle, because Settle zeroes the vertical velocity when it grounds the
        // body.
        float fallVelocityZ = Velocity.Z;
        Settle(ref destination, terrain, start);
        UnderRoof = ProbeRoof(destination);
        if (wasAirborne && IsGrounded)
        {
            Velocity = default;
            HitShove = default;
            // Only a downward landing speed queues fall damage. Landing while rising does not.
            if (fallVelocityZ < 0f)
                _pendingLandingVelocityZ = fallVelocityZ;
        }
        else if (!wasAirborne && !IsGrounded)
        {
            // The body was grounded before this tick and is not grounded after settling, so it
            // walked off a ledge. The step plus inherited velocity becomes the first airborne
            // velocity on the next Tick.
            _pendingWalkOffVelocity = new Vector3f(
                step.X + InheritedVelocity.X,
                step.Y + InheritedVelocity.Y,
                InheritedVelocity.Z);
        }

        // Only a grounded body feeds its ground normal into the slide. When airborne, a null
        // normal lets the existing slide decay through damping.
        SlopeSlide = HumanSlopeSlide.Damp(HumanSlopeSlide.Accumulate(SlopeSlide, IsGrounded ? GroundNormal : null));
        _previousStep = step;
        // Recording the root height now means a change made by TickAnimated only shifts the
        // position during the tick in which it happens.
        _previousRootHeight = _rootHeight;
        Position = destination;
        DamageFlash.Tick();
    }

    /// <summary>Advance the body through the locomotion state machine and its animation.</summary>
    public void TickAnimated(in PlayerCommand command, IGroundHeightField terrain, HumanLocomotionAnimator animator)
    {
        ArgumentNullException.ThrowIfNull(animator);
        int current = animator.State;
        // The next state is chosen from the current animator state, the built input flags and the
        // raw jump button.
        int next = HumanBodyStateMachine.Next(current, InputWord(in command), command.Jump);
        _jumpEntered = false;
        // Play is also called before the animator has started, so the first tick always begins a
        // clip even when the state is unchanged.
        if (next != current || !animator.HasStarted)
        {
            animator.Play(next, HumanBodyStateMachine.BlendFor(next, current), HumanBodyStateMachine.KeepsPhase(next, current));
            IsCrouched = HumanBodyStateMachine.Crouches(next);
            if (next == 28)
            {
                animator.SetSpeed(0.4f);
                _jumpEntered = true;
            }
        }

        Vector3f rootDelta = animator.Advance();
        // Without a clip, the root height falls back to the stance height and the previous height
        // is matched to it, so Tick applies no root shift.
        _rootHeight = animator.HasClip
            ? animator.RootHeight
            : IsCrouched ? CrouchingOriginHeight : StandingOriginHeight;
        if (!animator.HasClip)
            _previousRootHeight = _rootHeight;

        _stateDriven = true;
        // The finally block clears the flag even if Tick throws, so a later direct Tick call is
        // not treated as state-driven.
        try
        {
            Tick(in command, terrain, rootDelta);
        }
        finally
        {
            _stateDriven = false;
        }
    }

    private HumanMotionState InputWord(in PlayerCommand command)
    {
        HumanMotionState state = HumanMotionState.None;
        if (IsGrounded)
            state |= HumanMotionState.OnGround;
        if (UnderRoof)
            state |= HumanMotionState.UnderRoof;
        // Walking is set whenever run is not held. A positive forward value wins, and a zero axis
        // sets neither direction flag.
        if (!command.Run)
            state |= HumanMotionState.Walking;
        if (command.Crouch)
            state |= HumanMotionState.Crouch;

        if (command.Forward > 0f)
            state |= HumanMotionState.MoveForward;
        else if (command.Forward < 0f)
            state |= HumanMotionState.MoveBackward;

        if (command.Strafe > 0f)
            state |= HumanMotionState.MoveRight;
        else if (command.Strafe < 0f)
            state |= HumanMotionState.MoveLeft;

        return state;
    }

    /// <summary>
    /// Queries both casts and keeps the nearer hit. Example: a wall hit at distance 50 and a
    /// terrain hit at distance 30 give the terrain hit.
    /// </summary>
    private bool SweepCast(Vector3d origin, Vector3d end, out WorldRayHit hit)
    {
        hit = default;
        WorldRayCast walls = Walls;
        bool found = walls != null && walls.Invoke(origin, end, out hit);
        WorldRayCast terrainWalls = TerrainWalls;
        if (terrainWalls != null && terrainWalls.Invoke(origin, end, out WorldRayHit terrainHit)
            && (!found || terrainHit.Distance < hit.Distance))
        {
            hit = terrainHit;
            found = true;
        }

        return found;
    }

    private bool ProbeRoof(Vector3d feet)
    {
        if (Walls == null)
            return false;

        // Casts upward from the origin height. Only a hit whose normal points down counts, and its
        // height above the feet is passed on.
        Vector3d from = new(feet.X, feet.Y, feet.Z + _rootHeight);
        Vector3d to = new(from.X, from.Y, from.Z + RoofProbeUnits);
        if (Walls.Invoke(from, to, out WorldRayHit hit) && hit.Normal.Z < 0f)
            return HumanGroundQuery.IsUnderRoof(hit.Position.Z - feet.Z);

        return false;
    }

    private static Matrix3f FacingBasis(float yaw)
    {
        float cos = MathF.Cos(yaw);
        float sin = MathF.Sin(yaw);
        return Matrix3f.FromRows(
            new Vector3f(cos, sin, 0f),
            new Vector3f(-sin, cos, 0f),
            new Vector3f(0f, 0f, 1f));
    }

    private void Settle(ref Vector3d position, IGroundHeightField terrain, Vector3d movementStart)
    {
        // Three ground sources are tried in turn: a terrain descent trace, a terrain height lookup
        // at the probe height, and a world cast downward. Whichever finds the highest ground wins.
        double probeZ = position.Z + HumanGroundQuery.ProbeOrigin(IsCrouched);
        bool found = false;
        double groundHeight = double.NegativeInfinity;
        Vector3f normal = default;

        // The descent trace is used only while airborne and moving down, so fast falls cannot pass
        // through terrain between the start and end points.
        if (terrain != null && !IsGrounded && position.Z < movementStart.Z
            && terrain.TryTraceDescent(movementStart, position, out TerrainGround descent) && descent.NormalZ > 0d)
        {
            found = true;
            groundHeight = descent.Height;
            normal = new Vector3f((float)descent.NormalX, (float)descent.NormalY, (float)descent.NormalZ);
        }

        // The height lookup is skipped when the descent trace already found ground.
        if (terrain != null && !found && terrain.TryGetGround(position.X, position.Y, probeZ, out TerrainGround ground))
        {
            found = true;
            groundHeight = ground.Height;
            normal = new Vector3f((float)ground.NormalX, (float)ground.NormalY, (float)ground.NormalZ);
        }

        if (Walls != null)
        {
            Vector3d from = new(position.X, position.Y, probeZ);
            Vector3d to = new(position.X, position.Y, probeZ - 16385d);
            // A world hit replaces terrain ground only when it is higher, so a floor above the
            // terrain wins.
            if (Walls.Invoke(from, to, out WorldRayHit hit) && (!found || hit.Position.Z > groundHeight))
            {
                found = true;
                groundHeight = hit.Position.Z;
                normal = hit.Normal;
            }
        }

        if (!found)
        {
            IsGrounded = false;
            GroundNormal = null;
            return;
        }

        // The step-down budget depends on whether the body was grounded and whether it carries a
        // slide.
        bool sliding = IsGrounded && (SlopeSlide.X != 0f || !(SlopeSlide.Y == 0f));
        double stepDown = HumanGroundQuery.StepDownBudget(IsGrounded, sliding);
        // The destination snaps to the ground when it is below the ground height plus the budget.
        // If it is further above, the body becomes airborne.
        if (position.Z <= groundHeight + stepDown)
        {
            position = new Vector3d(position.X, position.Y, groundHeight);
            // Clearing vertical velocity on contact stops gravity from building up while standing.
            Velocity = new Vector3f(Velocity.X, Velocity.Y, 0f);
            IsGrounded = true;
            GroundNormal = normal;
            return;
        }

        IsGrounded = false;
        GroundNormal = null;
    }

    private void ProcessPendingLanding()
    {
        if (_pendingLandingVelocityZ is not float landingVelocityZ)
            return;

        _pendingLandingVelocityZ = null;
        // The fall damage is computed from the stored velocity offset by a fixed constant and from
        // the current maximum health, so the health-scale cheat changes its effect.
        HumanFallImpact impact = HumanFallDamage.Calculate(landingVelocityZ - 84.74169f, Health.MaximumHealth);
        Health.ApplyDirect(13, impact.Damage);
        // Only a landing that does damage flashes. Every landing, including one with zero damage,
        // is stored and passed to the sink.
        if (impact.Damage > 0f)
            DamageFlash.Hit(Vector3f.Zero, 1f);

        LastFallImpact = impact;
        _fallImpactSink?.Invoke(impact);
    }

    private void ApplyOverhangResponse(HumanWallSweepResult sweep)
    {
        if (!sweep.StoppedByOverhang)
            return;

        // Hitting an overhang always stops vertical motion. Horizontal motion is stopped only when
        // the sweep cancelled it.
        Velocity = new Vector3f(
            sweep.CancelledHorizontalMotion ? 0f : Velocity.X,
            sweep.CancelledHorizontalMotion ? 0f : Velocity.Y,
            0f);
    }

    public bool SnapInteractionToGround(IGroundHeightField terrain)
    {
        return PlaceOnGround(terrain, InteractionSnapSearchUnits);
    }

    public bool PlaceOnGround(IGroundHeightField terrain)
    {
        return PlaceOnGround(terrain, PlacementSearchUnits);
    }

    private bool PlaceOnGround(IGroundHeightField terrain, double searchUnits)
    {
        // Placement drops any pending walk-off, so the next Tick does not launch the body with
        // stale momentum.
        _pendingWalkOffVelocity = null;
        // The search starts 1638.4 above the feet, so ground slightly above the body can still be
        // found.
        double top = Position.Z + 1638.4;
        double bottom = top - searchUnits;
        bool found = false;
        double height = double.NegativeInfinity;

        // Probes go from the top downward, and the first terrain hit ends the loop. A null terrain
        // skips the loop and leaves only the world cast.
        for (double probe = top; terrain != null && probe > bottom; probe -= 16385d)
        {
            if (terrain.TryGetGround(Position.X, Position.Y, probe, out TerrainGround ground))
            {
                height = ground.Height;
                found = true;
                break;
            }
        }

        if (Walls != null
            && Walls.Invoke(new Vector3d(Position.X, Position.Y, top), new Vector3d(Position.X, Position.Y, bottom), out WorldRayHit hit)
            && (!found || hit.Position.Z > height))
        {
            // The higher of the terrain and world results is used, in the same way as in Settle.
            height = hit.Position.Z;
            found = true;
        }

        if (!found)
            return false;

        Position = new Vector3d(Position.X, Position.Y, height);
        // GroundNormal and the pending landing are left as they are, so any landing recorded
        // earlier is still processed on the next Tick.
        Velocity = default;
        IsGrounded = true;
        return true;
    }
}

[GarnoVik.Core.Configuration.CVarContainer]
public static class PlayerCheatCVars
{
    /// <summary>
    /// Cheat switches default to off and multipliers default to 1, which gives retail behaviour.
    /// </summary>
    private const GarnoVik.Core.Configuration.CVarOptions CheatFlags =
        GarnoVik.Core.Configuration.CVarOptions.Cheat;

    /// <summary>
    /// The developer and enable switches are marked user-only rather than cheat, unlike the
    /// variables below.
    /// </summary>
    public static readonly GarnoVik.Core.Configuration.BoolCVar DeveloperMode =
        GarnoVik.Core.Configuration.CVar.Bool(
            "g_developer_mode", false, GarnoVik.Core.Configuration.CVarOptions.UserOnly,
            "Shows the cheat controls in Extras. Not saved.");

    public static readonly GarnoVik.Core.Configuration.BoolCVar CheatsEnabled =
        GarnoVik.Core.Configuration.CVar.Bool(
            "g_cheats_enabled", false, GarnoVik.Core.Configuration.CVarOptions.UserOnly,
            "Puts the g_cheat_* variables in force. Not saved.");

    /// <summary>
    /// Bounded to the range 1 to 8, so the speed cannot drop below its retail value.
    /// </summary>
    public static readonly GarnoVik.Core.Configuration.NumericCVar<float> Speed =
        GarnoVik.Core.Configuration.CVar.Float(
            "g_cheat_speed", 1f, 1f, 8f, GarnoVik.Core.Configuration.CVarOptions.Cheat,
            "Player movement speed multiplier (cheat). 1 is retail.");

    public static readonly GarnoVik.Core.Configuration.NumericCVar<float> Jump =
        GarnoVik.Core.Configuration.CVar.Float(
            "g_cheat_jump", 1f, 1f, 8f, GarnoVik.Core.Configuration.CVarOptions.Cheat,
            "Player jump height multiplier (cheat). 1 is retail.");

    /// <summary>
    /// Allows up to 1000 times the base maximum health, which ApplyHealthCheats multiplies in.
    /// </summary>
    public static readonly GarnoVik.Core.Configuration.NumericCVar<float> HealthScale =
        GarnoVik.Core.Configuration.CVar.Float(
            "g_cheat_health_scale", 1f, 1f, 1000f, GarnoVik.Core.Configuration.CVarOptions.Cheat,
            "Player maximum health multiplier (cheat). 1 is retail.");

    public static readonly GarnoVik.Core.Configuration.BoolCVar InfiniteHealth =
        GarnoVik.Core.Configuration.CVar.Bool(
            "g_cheat_infinite_health", false, GarnoVik.Core.Configuration.CVarOptions.Cheat,
            "Make player health infinite (cheat).");

    public static readonly GarnoVik.Core.Configuration.BoolCVar InfiniteAmmo =
        GarnoVik.Core.Configuration.CVar.Bool(
            "g_cheat_infinite_ammo", false, GarnoVik.Core.Configuration.CVarOptions.Cheat,
            "Give the player infinite ammunition (cheat).");

    public static readonly GarnoVik.Core.Configuration.BoolCVar AllWeapons =
        GarnoVik.Core.Configuration.CVar.Bool(
            "g_cheat_all_weapons", false, GarnoVik.Core.Configuration.CVarOptions.Cheat,
            "Give the player every loaded weapon (cheat).");

    public static readonly GarnoVik.Core.Configuration.BoolCVar UnlockAllLevels =
        GarnoVik.Core.Configuration.CVar.Bool(
            "g_cheat_unlock_all_levels", false, GarnoVik.Core.Configuration.CVarOptions.Cheat,
            "Unlock every campaign mission (cheat).");

    public static readonly GarnoVik.Core.Configuration.BoolCVar NoRecoil =
        GarnoVik.Core.Configuration.CVar.Bool(
            "g_cheat_no_recoil", false, GarnoVik.Core.Configuration.CVarOptions.Cheat,
            "Disable weapon recoil (cheat).");

    public static readonly GarnoVik.Core.Configuration.BoolCVar NoReload =
        GarnoVik.Core.Configuration.CVar.Bool(
            "g_cheat_no_reload", false, GarnoVik.Core.Configuration.CVarOptions.Cheat,
            "Refill the magazine from the reserve without reloading (cheat).");
}
