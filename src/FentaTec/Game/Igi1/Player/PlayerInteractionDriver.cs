using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Input;

namespace FentaTec.Game.Igi1.Player;

/// <summary>
/// Owns the player's in-progress world interaction - a door, a switch, a wire ride, a fence climb, a charge plant or a mounted
/// stationary gun - from the use press that activates it to its end: the pose the body snaps to, the root motion it applies,
/// the mounted gun it fires and the prompt the drawer shows. Root motion the clips report arrives through
/// <see cref="ApplyRootMotion"/>, and everything outside the body and the input is reached through <see cref="IPlayerInteractionHost"/>.
/// </summary>
internal sealed class PlayerInteractionDriver
{
    /// <summary>The host hosting the driver: the player behaviours it calls back into.</summary>
    private readonly IPlayerInteractionHost _host;
    /// <summary>The human body (owned by the player) every motion writes into.</summary>
    private readonly PlayerBody _body;
    /// <summary>The player's input state, polled for the use, attack and movement inputs.</summary>
    private readonly PlayerInputState _input;
    /// <summary>The random stream the mounted gun's fire spends.</summary>
    private readonly IgiRandom _random;
    /// <summary>Resolves the bullets the mounted gun fires.</summary>
    private readonly PlayerShotResolver _shots;

    /// <summary>The interaction actually in progress, or null.</summary>
    private WorldInteraction? _activeInteraction;

    /// <summary>The held gun while a stationary gun is mounted, or null.</summary>
    private HeldGun? _mountedGun;

    /// <summary>Ticks elapsed in the current interaction.</summary>
    private int _interactionTick;
    /// <summary>Once the use key has released once after the interaction began, the key is re-read as a fresh press that ends it.</summary>
    private bool _interactionUseArmed;
    /// <summary>The fence clip's root motion, held one tick before it is applied to the body.</summary>
    private Vector3d _fenceRootDelta;
    /// <summary>
    /// The fence root motion last added to the body, one tick behind the clip; it seeds the fall
    /// when the climb ends.
    /// </summary>
    private Vector3d _fenceAppliedDelta;
    /// <summary>
    /// Set once the fence clip reports its end and kept until the next activation resets it, so a
    /// later tick cannot clear it.
    /// </summary>
    private bool _fenceClipEnded;

    /// <summary>Ticks before a still-touched fence can shock again, after a touch resolves.</summary>
    private int _electricFenceCooldown;
    /// <summary>Facing captured when the current interaction began, used by the renderer while the use runs.</summary>
    private float _interactionFacing;

    /// <summary>The direction the body rides along the wire.</summary>
    private Vector3d _wireDirection;
    /// <summary>The body's speed along an inclined wire, in units per tick.</summary>
    private double _wireSpeed;

    /// <summary>The acceleration gravity adds along an inclined wire each tick, per unit of the ride direction's drop.</summary>
    private const double WireAccelerationPerTick = 88.309761;
    /// <summary>The share of an inclined wire's speed kept each tick.</summary>
    private const double WireDampingPerTick = 0.99000001;

    /// <summary>The level-wire drag state.</summary>
    private const int WireDragState = 42;
    /// <summary>The inclined-wire (zipline) state.</summary>
    private const int ZiplineState = 43;

    /// <summary>The level-wire drag's sound numbers, picked alternately each time a drag starts.</summary>
    private static readonly int[] WireDragSounds = { 0, 1 };

    /// <summary>The time of the last step event the level-wire drag accepted, or -1 when none has been.</summary>
    private float _wireStep = -1.0f;
    /// <summary>The body's root motion over the last wire tick, carried into the fall when the ride ends.</summary>
    private Vector3d _wireLastDelta;
    /// <summary>State sign while a level drag is between edge-to-edge states; 0 after a state change until pad input chooses direction.</summary>
    private int _wireDragDirection;
    /// <summary>A step event crossed by the last root motion that has not yet been taken up by the drag.</summary>
    private float? _wireStepCrossed;
    /// <summary>Index of the next level-wire drag sound in <see cref="WireDragSounds"/>.</summary>
    private int _wireDragSound;
    /// <summary>The level-wire drag sound not yet taken by the renderer, or null.</summary>
    private string? _pendingWireSound;

    /// <summary>The locomotion state the last completed interaction ended on, or -1 when none.</summary>
    private int _completedActionState = -1;

    /// <summary>Creates a driver that displaces the given body, reads the given input and random streams, and resolves fired bullets through the given resolver.</summary>
    internal PlayerInteractionDriver(IPlayerInteractionHost host, PlayerBody body, PlayerInputState input, IgiRandom random, PlayerShotResolver shots)
    {
        _host = host;
        _body = body;
        _input = input;
        _random = random;
        _shots = shots;
    }

    /// <summary>The nearest interaction within reach, written each tick by <see cref="OfferAndActivate"/>.</summary>
    internal WorldInteraction? Near { get; set; }

    /// <summary>The interaction actually in progress, or null.</summary>
    internal WorldInteraction? Active => _activeInteraction;

    /// <summary>The held gun while a stationary gun is mounted, or null.</summary>
    internal HeldGun? MountedGun => _mountedGun;

    /// <summary>The stationary gun mounted for the current interaction, or null.</summary>
    internal AiStationaryGun? MountedStationaryGun => _mountedGun is null ? null : _activeInteraction?.StationaryGun;

    /// <summary>The locomotion state id the body should play while an interaction runs, or -1 when none is in progress.</summary>
    internal int LocomotionState
    {
        get
        {
            WorldInteraction? interaction = _activeInteraction;
            if (interaction is null)
            {
                return -1;
            }
            if (interaction.Type == InteractionActivateType.Wire)
            {
                // A wire's state follows its slope alone: beyond two degrees it is the zipline,
                // otherwise the level drag.
                return IsSloped(interaction.End - interaction.Anchor) ? ZiplineState : WireDragState;
            }
            return HumanInteractionDispatch.Dispatch(interaction.Type, DoorNeedsPicking(interaction)).LocomotionState;
        }
    }

    /// <summary>The facing captured when the current interaction began, in radians.</summary>
    internal float Facing => _interactionFacing;

    /// <summary>Applies one tick's root motion the driving clip returned. On a wire it moves the body at once and records a crossed step event; on a fence it is applied one tick late, and the clip's end is remembered.</summary>
    internal void ApplyRootMotion(Vector3d rootDelta, bool clipEnded = false, float? stepEventTime = null)
    {
        if (_activeInteraction?.Type == InteractionActivateType.Wire)
        {
            _body.Position += rootDelta;
            _wireLastDelta = rootDelta;
            // A step time equal to the one already accepted is ignored, so a drag step is taken up
            // only once per event.
            if (IsOnLevelWire && stepEventTime is float time && time != _wireStep)
            {
                _wireStepCrossed = time;
            }
            return;
        }
        if (_activeInteraction?.Type != InteractionActivateType.Fence)
        {
            return;
        }

        // The delta applied now is the one stored last tick; this tick's delta waits one tick
        // before it moves the body.
        _body.Position += _fenceRootDelta;
        _fenceAppliedDelta = _fenceRootDelta;
        _fenceRootDelta = rootDelta;
        // The OR keeps an end reported earlier even when later calls pass false.
        _fenceClipEnded |= clipEnded;
    }

    /// <summary>True when the clip the current interaction drives loops.</summary>
    internal bool AnimationLoops
    {
        get
        {
            return LocomotionState switch
            {
                30 or 32 or 35 or 36 or WireDragState or ZiplineState => true,
                _ => false,
            };
        }
    }

    /// <summary>The interaction's progress in [0, 1] for a timed interaction with a duration, or null.</summary>
    internal float? Progress
    {
        get
        {
            InteractionActivateType? type = _activeInteraction?.Type;
            // Only these timed types report progress; a zero or negative duration yields null,
            // which also hides the prompt while they run.
            return type is InteractionActivateType.Door or InteractionActivateType.Switch or InteractionActivateType.Cabinet
                    or InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive
                && _activeInteraction!.DurationTicks > 0
                ? Math.Clamp((float)_interactionTick / _activeInteraction.DurationTicks, 0.0f, 1.0f)
                : null;
        }
    }

    /// <summary>The first-person body's animation id for the current interaction, or -1 when none is in progress.</summary>
    internal int Animation
    {
        get
        {
            return _activeInteraction?.Type switch
            {
                InteractionActivateType.Door => 89,
                InteractionActivateType.Switch => 84,
                InteractionActivateType.Cabinet => 90,
                InteractionActivateType.StationaryGun => 198,
                InteractionActivateType.Fence => HumanLocomotionStates.For(41).AnimationId,
                InteractionActivateType.Wire => IsSloped(_activeInteraction.End - _activeInteraction.Anchor)
                    ? HumanLocomotionStates.For(ZiplineState).AnimationId
                    : HumanLocomotionStates.For(WireDragState).AnimationId,
                InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive =>
                    _activeInteraction.ActivateAnimation,
                _ => -1,
            };
        }
    }

    /// <summary>True while the body rides a level wire.</summary>
    internal bool IsOnLevelWire
    {
        get
        {
            WorldInteraction? interaction = _activeInteraction;
            return interaction is not null && interaction.Type == InteractionActivateType.Wire && !IsSloped(interaction.End - interaction.Anchor);
        }
    }

    /// <summary>The current level-wire drag animation's sign. Zero means neither direction is being pulled.</summary>
    internal int WireDragDirection => _wireDragDirection;

    /// <summary>Takes the state id whose clip the last completed interaction ended on, or -1 when none.</summary>
    internal int TakeCompletedActionState()
    {
        int state = _completedActionState;
        _completedActionState = -1;
        return state;
    }

    /// <summary>Takes the sample name of the level-wire drag sound started this tick, or null.</summary>
    internal string? TakeWireDragSound()
    {
        string? sound = _pendingWireSound;
        _pendingWireSound = null;
        return sound;
    }

    /// <summary>The sprite of the use prompt: the nearest interaction's, the lock-pick sprite for a locked door, the ladder sprite when only a ladder is offered, or null.</summary>
    internal string? ActionSprite(PlayerLadderController ladders)
    {
        WorldInteraction? near = Near;
        if (near is null)
        {
            // A ladder prompt shows only when no interaction is near, since a closer ladder clears
            // Near.
            return ladders.ShowAction ? "a_ladder.spr" : null;
        }
        return DoorNeedsPicking(near) ? "action_picklock.spr" : near.ActionSprite;
    }

    /// <summary>The use prompt to draw: the running interaction while it reports progress, otherwise the nearest interaction, otherwise the ladder's prompt.</summary>
    internal InteractionPromptTarget? Prompt(Vector3d eye, float tickBlend, PlayerLadderController ladders)
    {
        if (_activeInteraction is { } active)
        {
            // A running interaction without progress, such as a wire or a mounted gun, draws no
            // prompt at all.
            return Progress is float progress ? Describe(active, eye, tickBlend, progress) : null;
        }
        if (Near is { } near)
        {
            return Describe(near, eye, tickBlend, null);
        }
        return ladders.Prompt();
    }

    /// <summary>Checks the body's move since the given position against the electrified fences and reports a shock to the host.</summary>
    internal void TouchFences(WorldInteractionRegistry? interactions, Vector3d previousPosition)
    {
        WorldInteraction? contact = interactions?.FindElectrifiedFenceContact(previousPosition, _body.Position);
        // The cooldown advances every tick, even with no contact, so a held touch shocks again
        // only after it has run down.
        if (ElectricFenceContact.Advance(ref _electricFenceCooldown, contact) is { } fence)
        {
            _host.OnElectrifiedFenceTouched(fence);
        }
    }

    /// <summary>Finds the nearest interaction and ladder, keeps whichever lies closer to the view, and activates or mounts it on a use press. Returns true when one was taken.</summary>
    internal bool OfferAndActivate(PlayerLadderController ladders, WorldInteractionRegistry? interactions, IGroundHeightField terrain)
    {
        ladders.UpdateNear();
        double interactionAngle = double.MaxValue;
        Near = interactions?.Resolve(_body.Eye, _body.Yaw, _body.Pitch, out interactionAngle);
        // Ties go to the ladder: when both angles are equal, the interaction is dropped.
        if (ladders.Near is not null && ladders.NearAngle <= interactionAngle)
        {
            Near = null;
        }
        else if (Near is not null)
        {
            // The ladder is forgotten so the same use press cannot both activate the interaction
            // and mount the ladder.
            ladders.ForgetNear();
        }
        if (_input.IsRisingEdge(PlayerInputSlot.Activate) && Near is { } interaction)
        {
            Activate(interaction, terrain);
            return true;
        }
        // Reached only when no interaction was taken, so one press never does both.
        if (ladders.Near is not null && _input.IsRisingEdge(PlayerInputSlot.Activate))
        {
            ladders.Mount();
            _host.MarkPoseChanged();
            _host.SyncView();
            return true;
        }
        return false;
    }

    /// <summary>Takes up a crossed step event on a level wire, then chooses the drag direction from the movement input and starts its sound.</summary>
    private void TickWireDrag()
    {
        if (_wireStepCrossed is float crossed)
        {
            _wireStepCrossed = null;
            _wireStep = crossed;
            // A crossed step ends the current drag pull; direction must be chosen again from the
            // pad.
            _wireDragDirection = 0;
        }
        if (_wireDragDirection != 0)
        {
            return;
        }
        if (_input.IsSet(PlayerInputSlot.MoveDown))
        {
            _wireDragDirection = 1;
        }
        // Forward is checked after backward, so holding both picks -1.
        if (_input.IsSet(PlayerInputSlot.MoveUp))
        {
            _wireDragDirection = -1;
        }
        if (_wireDragDirection != 0)
        {
            _pendingWireSound = "wire_drag_" + (WireDragSounds[_wireDragSound] + 1);
            // The index goes 0 to 1 ((0-1)&1 = 1) and 1 to 0 ((1-1)&1 = 0), so the two sounds
            // alternate.
            _wireDragSound = (_wireDragSound - 1) & 1;
        }
    }

    /// <summary>Starts a wire ride: places the body on the wire, picks the ride direction (downhill on an inclined wire, toward the far end on a level one) and faces the body along it.</summary>
    private void BeginWire(WorldInteraction wire)
    {
        Vector3d segment = wire.End - wire.Anchor;
        if (segment.LengthSquared == 0.0)
        {
            // A zero-length wire has no direction to ride, so nothing starts and no interaction
            // becomes active.
            return;
        }
        bool sloped = IsSloped(segment);
        double arm = sloped ? 3686.4 : 2150.4;
        Vector3d bodyPoint = wire.WireBodyPoint(_body.Origin, arm);
        Vector3d direction = wire.WireAxis;
        // A sloped wire is flipped when its axis climbs, so the ride always runs downhill; a level
        // one is flipped by which side of the wire's zero coordinate the body hangs.
        bool upward = sloped ? direction.Z > 0.0d : wire.WireCoordinate(bodyPoint) > 0.0d;
        _wireDirection = upward ? -direction : direction;
        _wireSpeed = 0.0;
        _wireStep = -1.0f;
        _wireLastDelta = default;
        _wireDragDirection = 0;
        _wireStepCrossed = null;
        _pendingWireSound = null;
        _body.BeginLadderTraversal();
        _body.Position = bodyPoint;
        // Atan2(X, Y) measures the yaw from +Y toward +X; the facing stored for the renderer is
        // its negation, matching the other interactions, which set Yaw = -facing.
        _body.Yaw = (float)Math.Atan2(_wireDirection.X, _wireDirection.Y);
        _interactionFacing = -_body.Yaw;
        _activeInteraction = wire;
        _interactionTick = 0;
        _interactionUseArmed = false;
        wire.BeginUse();
        Near = null;
    }

    private void Activate(WorldInteraction interaction, IGroundHeightField terrain)
    {
        InteractionDispatchResult dispatch = HumanInteractionDispatch.Dispatch(interaction.Type, DoorNeedsPicking(interaction));
        switch (dispatch.Action)
        {
            case InteractionAction.PressSwitch:
                interaction.Press();
                _host.OnTaskActivated(interaction.Task.Id);
                break;
            case InteractionAction.OpenDoor:
                interaction.Door?.Toggle();
                _host.OnAiNoise(AiEvent.Door);
                _host.OnTaskActivated(interaction.Task.Id);
                break;
            case InteractionAction.MountWire:
                BeginWire(interaction);
                return;
            case InteractionAction.PickLock:
            case InteractionAction.ClimbFence:
            case InteractionAction.EnterState:
                // A stationary gun that refuses BeginUse is not entered; Near is cleared so the
                // prompt drops this tick.
                if (interaction.Type == InteractionActivateType.StationaryGun && !interaction.BeginUse())
                {
                    Near = null;
                    return;
                }
                _activeInteraction = interaction;
                _interactionTick = 0;
                _interactionUseArmed = false;
                // The height is captured before the pose moves the body so standing interactions
                // can snap to ground from where the player stood.
                double standingHeight = _body.Position.Z;
                (Vector3d bodyPosition, float bodyFacing) = interaction.BodyPose(_body.Position);
                if (interaction.Type == InteractionActivateType.PlaceExplosive)
                {
                    // A charge plant overrides the generic pose with one traced from the eye, and
                    // places the task at the traced contact.
                    ChargePlantPose pose = interaction.PlantPose(_body.Eye, _host.PlantTrace());
                    interaction.PlaceTask(pose.Contact, pose.Facing);
                    bodyPosition = pose.Position;
                    bodyFacing = pose.Facing;
                }
                _body.Position = bodyPosition;
                SnapBodyForInteraction(_body, interaction.Type, terrain, standingHeight);
                _interactionFacing = bodyFacing;
                _body.Yaw = -bodyFacing;
                _fenceRootDelta = default;
                _fenceAppliedDelta = default;
                _fenceClipEnded = false;
                if (interaction.Type != InteractionActivateType.StationaryGun)
                {
                    // A stationary gun began its use in the guard above; calling BeginUse again is
                    // skipped for it.
                    interaction.BeginUse();
                }
                else if (interaction.StationaryGun is { Weapon: null } unarmedGun)
                {
                    _host.OnUnarmedStationaryGun(unarmedGun);
                }
                else if (interaction.StationaryGun is { Weapon: { } weapon } gun)
                {
                    _host.Weapons?.ClearFiredThisTick();
                    _mountedGun = new HeldGun(weapon);
                    gun.TickOccupied();
                    FaceAlongGun(gun);
                    // The view's interpolation pair is dropped so the view snaps to the gun rather
                    // than blending from the pre-mount pose.
                    _host.DropViewTickPair();
                    _host.SyncView();
                }
                // Climbing an electrified fence tries a shock at once, subject to the shared
                // cooldown.
                if (interaction.Type == InteractionActivateType.Fence && interaction.IsElectrified
                    && ElectricFenceContact.TryShock(ref _electricFenceCooldown, interaction) is { } hazard)
                {
                    _host.OnElectrifiedFenceTouched(hazard);
                }
                break;
        }
        Near = null;
    }

    /// <summary>Snaps the body to the ground for the interactions played standing in place (doors, switches, bodies, charge grids and charge plants), starting from the given standing height when one is supplied. Other interactions need no change.</summary>
    internal static void SnapBodyForInteraction(PlayerBody body, InteractionActivateType type, IGroundHeightField terrain, double? standingHeight = null)
    {
        if (type is InteractionActivateType.Door or InteractionActivateType.Switch or InteractionActivateType.Cabinet
            or InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive)
        {
            if (standingHeight is double previousHeight)
            {
                body.Position = new Vector3d(body.Position.X, body.Position.Y, previousHeight);
            }
            body.SnapInteractionToGround(terrain);
        }
    }

    /// <summary>True when the segment rises or falls more than two degrees from the horizontal.</summary>
    private static bool IsSloped(Vector3d segment)
    {
        // 0.034906585 rad is two degrees; comparing the unit vector's Z to its sine tests the tilt
        // without an arcsin.
        return Math.Abs(segment.Normalized().Z) > Math.Sin(0.034906585);
    }

    /// <summary>Advances the current interaction by one tick: a mounted gun ends on a fresh use press and otherwise fires, a wire ride steps, a fence climb steps its clip, and any other interaction ends when the use key is released or completes once its duration has run.</summary>
    internal void Tick(IGroundHeightField terrain)
    {
        WorldInteraction interaction = _activeInteraction!;
        interaction.Use();
        bool useHeld = _input.IsSet(PlayerInputSlot.Activate);
        if (!useHeld)
        {
            // Arming happens on the first tick the key is up, so the press that started the
            // interaction cannot also end it.
            _interactionUseArmed = true;
        }

        if (interaction.Type == InteractionActivateType.StationaryGun)
        {
            if (useHeld && _interactionUseArmed)
            {
                End(completed: false, terrain);
            }
            else
            {
                TickMountedGun();
            }
            return;
        }
        if (interaction.Type == InteractionActivateType.Wire)
        {
            TickWire(terrain);
            return;
        }
        // Fences run to their clip end regardless of the use key; other timed uses cancel as soon
        // as it is released.
        if (!useHeld && interaction.Type != InteractionActivateType.Fence)
        {
            End(completed: false, terrain);
        }
        else
        {
            // The tick is counted before the duration check, so a duration of N ends on the Nth
            // held tick.
            _interactionTick++;
            if (interaction.Type == InteractionActivateType.Fence)
            {
                TickFence(interaction, terrain);
            }
            else if (_interactionTick >= interaction.DurationTicks)
            {
                End(completed: true, terrain);
            }
        }
    }

    /// <summary>Ticks the wire ride: an inclined wire gains speed from gravity and loses a share to damping, a level wire steps its drag. The ride ends on a use press or once the body is past the wire's end.</summary>
    private void TickWire(IGroundHeightField terrain)
    {
        WorldInteraction wire = _activeInteraction!;
        bool sloped = IsSloped(wire.End - wire.Anchor);
        if (sloped)
        {
            // The speed is damped before the gravity term is added; with a drop of 0.1 per unit, a
            // ride from rest gains about 8.83 per tick, approaching 883 per tick.
            _wireSpeed = -_wireDirection.Z * WireAccelerationPerTick + _wireSpeed * WireDampingPerTick;
        }
        else
        {
            TickWireDrag();
        }
        // The end check uses the position before this tick's move, so the body can travel one step
        // past the end before the ride stops.
        if (_input.IsRisingEdge(PlayerInputSlot.Activate) || wire.IsPastWireEnd(wire.WireCoordinate(_body.Position)))
        {
            End(completed: false, terrain);
            return;
        }
        if (sloped)
        {
            _body.Position += _wireDirection * _wireSpeed;
        }
    }

    /// <summary>Ticks the fence climb: makes noise while the clip runs, then drops the body with the clip's last motion and ends the climb.</summary>
    private void TickFence(WorldInteraction fence, IGroundHeightField terrain)
    {
        // The climb ends when the clip reports its end or its duration runs out, whichever is
        // first.
        if (!_fenceClipEnded && _interactionTick < fence.DurationTicks)
        {
            _host.OnAiNoise(AiEvent.Fence);
            return;
        }
        // The fall starts with the last applied fence delta as its carried motion.
        _body.BeginFallFromOrigin(_body.Position, _fenceAppliedDelta);
        End(completed: false, terrain);
    }

    /// <summary>Ticks the mounted stationary gun: faces the body along it, fires it while attack is held and ammunition remains, and hands the fired rounds to the shot resolver.</summary>
    private void TickMountedGun()
    {
        _shots.ClearImpacts();
        // Projectiles already in flight still advance even when no gun is mounted.
        if (_mountedGun is null || MountedStationaryGun is not { } gun)
        {
            _shots.TickProjectiles();
            return;
        }
        gun.TickOccupied();
        FaceAlongGun(gun);
        // A negative Ammunition means the gun has no ammunition limit.
        bool fire = _input.IsSet(PlayerInputSlot.Fire) && (gun.Ammunition < 0 || gun.RemainingAmmunition > 0);
        _mountedGun.Tick(fire);
        Matrix3f orientation = gun.GunOrientation;
        // The orientation's columns are taken as the gun's right, up and forward axes.
        Vector3f right = new(orientation.M11, orientation.M21, orientation.M31);
        Vector3f up = new(orientation.M12, orientation.M22, orientation.M32);
        Vector3f forward = new(orientation.M13, orientation.M23, orientation.M33);
        GunFireResult step = _mountedGun.Fire(fire, gun.MuzzlePosition, up, right, forward, _random);
        if (step.Fired)
        {
            // A round is consumed only when the gun actually fired, not merely when attack is
            // held.
            gun.ConsumeRound();
        }
        gun.RecordShot(step.Fired, step.RecoilX, step.RecoilZ);
        if (step.Fired)
        {
            _shots.ResolveMountedRounds(step.Projectiles, _mountedGun.Weapon);
        }
        _shots.TickProjectiles();
        _host.SyncView();
    }

    /// <summary>Points the body along the gun's orientation: yawed along its facing and pitched along its elevation, clamped to just under straight up or down.</summary>
    internal void FaceAlongGun(AiStationaryGun gun)
    {
        Matrix3f orientation = gun.GunOrientation;
        _body.Yaw = MathF.Atan2(orientation.M12, orientation.M22);
        // M32 is clamped before Asin because rounding can push it just outside [-1, 1]; 1.553343
        // rad is about 89 degrees, keeping the pitch off the poles.
        _body.Pitch = Math.Clamp(MathF.Asin(Math.Clamp(orientation.M32, -1.0f, 1.0f)), -1.553343f, 1.553343f);
    }

    /// <summary>Tears the current interaction down: completes or cancels its use, releases any mounted gun, drops the body off a wire, and syncs the view.</summary>
    internal void End(bool completed, IGroundHeightField terrain)
    {
        WorldInteraction interaction = _activeInteraction!;
        if (completed)
        {
            // Read before _activeInteraction is cleared, since LocomotionState depends on it.
            int locomotion = LocomotionState;
            // Only the states 30 and 32 are handed on as the completed action's state.
            if (locomotion is 30 or 32)
            {
                _completedActionState = locomotion;
            }
            interaction.CompleteUse();
            if (interaction.Door is not null)
            {
                _host.OnAiNoise(AiEvent.Door);
            }
            _host.OnTaskActivated(interaction.Task.Id);
        }
        else
        {
            interaction.CancelUse();
        }
        if (_mountedGun is not null)
        {
            _mountedGun = null;
            _host.DropViewTickPair();
        }
        _activeInteraction = null;
        _interactionTick = 0;
        // The stored facing follows the same negated-yaw convention used while an interaction
        // runs.
        _interactionFacing = -_body.Yaw;
        if (interaction.Type == InteractionActivateType.Wire)
        {
            // The wire fall carries the last tick's root motion; on an inclined wire it is the
            // last clip delta, not the gravity speed.
            _body.BeginFallFromOrigin(_body.Position, _wireLastDelta);
        }
        RestoreBodyAfterInteraction(_body, interaction.Type, terrain);
        _host.MarkPoseChanged();
        _host.SyncView();
    }

    /// <summary>Restores the body after an interaction ends; no interaction currently needs a change.</summary>
    internal static void RestoreBodyAfterInteraction(PlayerBody body, InteractionActivateType type, IGroundHeightField terrain)
    {
        _ = body;
        _ = type;
        _ = terrain;
    }

    /// <summary>True when the interaction is a locked door that must be picked.</summary>
    private static bool DoorNeedsPicking(WorldInteraction interaction)
    {
        return interaction.Type == InteractionActivateType.Door && interaction.IsLocked;
    }

    /// <summary>Describes one interaction's use prompt and the point the drawer marks.</summary>
    private static InteractionPromptTarget Describe(WorldInteraction interaction, Vector3d eye, float tickBlend, float? progress)
    {
        return new InteractionPromptTarget(
            interaction.Task.Id,
            interaction.Type,
            interaction.ActionSprite,
            interaction.MarkerPoint(eye, tickBlend),
            interaction.DurationTicks,
            DoorNeedsPicking(interaction),
            interaction.Door is { IsFullyClosed: false },
            progress);
    }
}
