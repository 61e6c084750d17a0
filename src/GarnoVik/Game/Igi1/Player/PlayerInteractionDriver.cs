/*
 * Drives the player's world interactions from offer to finish. Each frame OfferAndActivate weighs
 * the best world interaction against the nearest ladder and starts one on a fresh Interact press.
 * While one is active, Tick advances it and End completes or cancels it, restores the body and
 * notifies the host. Timed uses count ticks against DurationTicks, and the stationary gun fires
 * through a HeldGun each tick. Sloped wires speed the body downhill, level wires step by input and
 * root motion, and fence climbs move by root motion one tick late.
 */
using System;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Game.Weapons;

namespace GarnoVik.Game.Igi1.Player;

/// <summary>
/// Owns the player's interaction state: the offered and active interaction,
/// timed uses, the mounted stationary gun, wire travel and fence climbs.
/// </summary>
internal sealed class PlayerInteractionDriver
{
    /// <summary>
    /// Indexed by _wireDragSound, which flips between 0 and 1, so drag sounds alternate between
    /// wire_drag_1 and wire_drag_2.
    /// </summary>
    private static readonly int[] WireDragSounds = [0, 1];

    private readonly IPlayerInteractionHost _host;
    private readonly PlayerBody _body;
    private readonly PlayerInputState _input;
    private readonly IgiRandom _random;
    private readonly PlayerShotResolver _shots;
    private WorldInteraction? _activeInteraction;
    private HeldGun? _mountedGun;
    /// <summary>
    /// Ticks spent in a timed use or fence climb; reset to zero on every start and end.
    /// </summary>
    private int _interactionTick;
    /// <summary>
    /// Becomes true only once Interact has been released during the interaction, so the press that
    /// started it cannot also end it.
    /// </summary>
    private bool _interactionUseArmed;
    /// <summary>
    /// Latest fence root-motion sample, held back and applied on the next call rather than at once.
    /// </summary>
    private Vector3d _fenceRootDelta;
    /// <summary>
    /// The sample applied most recently; it becomes the carried motion when the climb ends in a
    /// fall.
    /// </summary>
    private Vector3d _fenceAppliedDelta;
    private bool _fenceClipEnded;
    /// <summary>
    /// Shared by TouchFences and the shock on starting an electrified fence climb, so both respect
    /// one cooldown.
    /// </summary>
    private int _electricFenceCooldown;
    /// <summary>
    /// Kept as the negation of body yaw, matching the body.Yaw = -facing assignment on activation.
    /// </summary>
    private float _interactionFacing;
    private Vector3d _wireDirection;
    private double _wireSpeed;
    /// <summary>
    /// 0 while waiting for input, 1 forward, -1 backward; reset when a step event is consumed.
    /// </summary>
    private int _wireDragDirection;
    /// <summary>
    /// Step event time reported by root motion and not yet consumed by TickWireDrag.
    /// </summary>
    private float? _wireStepCrossed;
    private int _wireDragSound;
    private string? _pendingWireSound;
    /// <summary>
    /// Time of the last consumed step event; starts at -1 so the first reported time counts as new.
    /// </summary>
    private float _wireStep = -1f;

    internal PlayerInteractionDriver(IPlayerInteractionHost host, PlayerBody body, PlayerInputState input,
        IgiRandom random, PlayerShotResolver shots)
    {
        _host = host; _body = body; _input = input; _random = random; _shots = shots;
    }

    internal WorldInteraction? Near { get; set; }
    internal WorldInteraction? Active => _activeInteraction;
    internal HeldGun? MountedGun => _mountedGun;
    /// <summary>
    /// Non-null only while a HeldGun is mounted, even if the active interaction carries a
    /// stationary gun.
    /// </summary>
    internal AiStationaryGun? MountedStationaryGun => _mountedGun is null ? null : _activeInteraction?.StationaryGun;

    /// <summary>
    /// -1 when nothing is active; otherwise the dispatch table's locomotion state, with locked
    /// doors dispatched as lock picking.
    /// </summary>
    internal int LocomotionState => _activeInteraction is { } interaction
        ? HumanInteractionDispatch.Dispatch(interaction.Type, DoorNeedsPicking(interaction)).LocomotionState
        : -1;
    internal float Facing => _interactionFacing;

    /// <summary>Moves the body along a level wire, or applies the fence
    /// climb's root motion one fixed tick behind the latest sample.</summary>
    internal void ApplyRootMotion(Vector3d rootDelta, bool clipEnded = false, float? stepEventTime = null)
    {
        // On a level wire root motion moves the body directly. A step time is stored only when it
        // differs from the last consumed one, so one event reported twice does not reset the drag
        // twice.
        if (IsOnLevelWire)
        {
            _body.Position += rootDelta;
            if (stepEventTime is { } crossedTime && crossedTime != _wireStep)
                _wireStepCrossed = crossedTime;
            return;
        }
        if (_activeInteraction is not { Type: InteractionActivateType.Fence }) return;
        // Applies the sample stored on the previous call, then stores this one: samples A then B
        // move the body by A on the second call while B waits.
        _body.Position += _fenceRootDelta;
        _fenceAppliedDelta = _fenceRootDelta;
        _fenceRootDelta = rootDelta;
        // Sticky: once any sample reports the clip ended, TickFence ends the climb.
        _fenceClipEnded |= clipEnded;
    }

    internal bool AnimationLoops => LocomotionState is 30 or 32 or 35 or 36 or 42 or 43;

    /// <summary>Timed actions report their progress; other states show none.</summary>
    internal float? Progress => _activeInteraction?.Type switch
    {
        InteractionActivateType.DoorAction or InteractionActivateType.Computer or InteractionActivateType.Defuse
        or InteractionActivateType.Sabotage or InteractionActivateType.ChargePlant
            when _activeInteraction!.DurationTicks > 0
            => Math.Clamp((float)_interactionTick / _activeInteraction.DurationTicks, 0f, 1f),
        _ => null,
    };

    /// <summary>
    /// Doors, computers, defuse and the gun use fixed animation ids; fences and wires use
    /// locomotion-state animations, with wires chosen by slope; sabotage and charge plants use the
    /// interaction's own.
    /// </summary>
    internal int Animation => _activeInteraction?.Type switch
    {
        InteractionActivateType.DoorAction => 89,
        InteractionActivateType.Computer => 84,
        InteractionActivateType.Defuse => 90,
        InteractionActivateType.StationaryGun => 198,
        InteractionActivateType.Fence => HumanLocomotionStates.For(41).AnimationId,
        InteractionActivateType.Wire => IsSloped(_activeInteraction!.End - _activeInteraction.Anchor)
            ? HumanLocomotionStates.For(43).AnimationId
            : HumanLocomotionStates.For(42).AnimationId,
        InteractionActivateType.Sabotage or InteractionActivateType.ChargePlant
            => _activeInteraction!.ActivateAnimation,
        _ => -1,
    };

    /// <summary>
    /// The ladder sprite appears only when no world interaction is near; locked doors swap in the
    /// lock-picking sprite.
    /// </summary>
    internal string? ActionSprite(PlayerLadderController ladders)
    {
        if (Near is not { } near)
            return ladders.ShowAction ? "a_ladder.spr" : null;
        return DoorNeedsPicking(near) ? "action_picklock.spr" : near.ActionSprite;
    }

    internal InteractionPromptTarget? Prompt(Vector3d eye, float tickBlend, PlayerLadderController ladders)
    {
        // While active, a prompt shows only for timed types with a positive duration, where
        // Progress is the tick ratio clamped to 0..1, e.g. 15 of 60 ticks gives 0.25.
        if (_activeInteraction is { } active)
            return Progress is { } progress ? Describe(active, eye, tickBlend, progress) : null;
        if (Near is { } near)
            return Describe(near, eye, tickBlend, null);
        return ladders.Prompt();
    }

    internal void TouchFences(WorldInteractionRegistry? interactions, Vector3d previousPosition)
    {
        // Checks the path moved this frame, from previousPosition to the current position; without
        // a registry there is no contact. Advance runs the cooldown and returns a shock only when
        // one fires.
        var contact = interactions?.FindElectrifiedFenceContact(previousPosition, _body.Position);
        if (ElectricFenceContact.Advance(ref _electricFenceCooldown, contact) is { } shocked)
            _host.OnElectrifiedFenceTouched(shocked);
    }

    internal bool OfferAndActivate(PlayerLadderController ladders, WorldInteractionRegistry? interactions, IGroundHeightField terrain)
    {
        ladders.UpdateNear();
        var bestAngle = double.MaxValue;
        // bestAngle stays at MaxValue without a registry, so any near ladder wins.
        Near = interactions?.Resolve(_body.Eye, _body.Yaw, _body.Pitch, out bestAngle);
        // The ladder wins ties. Afterwards at most one of Near and ladders.Near is still set.
        if (ladders.Near is not null && ladders.NearAngle <= bestAngle)
            Near = null;
        else if (Near is not null)
            ladders.ForgetNear();

        // Only a rising edge activates, so holding Interact does not retrigger each frame.
        if (_input.IsRisingEdge(PlayerInputSlot.Interact))
        {
            if (Near is { } interaction)
            {
                Activate(interaction, terrain);
                return true;
            }
        }
        // Reached only when no world interaction is near, because that branch returns.
        if (ladders.Near is not null && _input.IsRisingEdge(PlayerInputSlot.Interact))
        {
            ladders.Mount();
            _host.MarkPoseChanged();
            _host.SyncView();
            return true;
        }
        return false;
    }

    private void Activate(WorldInteraction interaction, IGroundHeightField terrain)
    {
        // Switches and doors act at once and never become active, wires have their own start, and
        // the remaining actions become the active interaction.
        var dispatch = HumanInteractionDispatch.Dispatch(interaction.Type, DoorNeedsPicking(interaction));
        switch (dispatch.Action)
        {
            case InteractionAction.PressSwitch:
                interaction.Press();
                _host.OnTaskActivated(((GameTask)interaction.Task).Id);
                break;
            case InteractionAction.OpenDoor:
                interaction.Door?.Toggle();
                _host.OnAiNoise(AiEvent.DoorOpened);
                _host.OnTaskActivated(((GameTask)interaction.Task).Id);
                break;
            case InteractionAction.MountWire:
                BeginWire(interaction);
                return;
            case InteractionAction.PickLock:
            case InteractionAction.ClimbFence:
            case InteractionAction.EnterState:
                // For the stationary gun, BeginUse doubles as an occupancy check; if it fails,
                // nothing starts.
                if (interaction.Type == InteractionActivateType.StationaryGun && !interaction.BeginUse())
                {
                    Near = null;
                    return;
                }
                _activeInteraction = interaction;
                _interactionTick = 0;
                _interactionUseArmed = false;
                // Captured before BodyPose moves the body, so timed uses are reset to the standing
                // height before the ground snap.
                var standingHeight = _body.Position.Z;
                var (position, facing) = interaction.BodyPose(_body.Position);
                if (interaction.Type == InteractionActivateType.ChargePlant)
                {
                    // The charge plant places its task at the traced contact and overrides
                    // BodyPose's position and facing.
                    var pose = interaction.PlantPose(_body.Eye, _host.PlantTrace());
                    interaction.PlaceTask(pose.Contact, pose.Facing);
                    facing = pose.Facing;
                    position = pose.Position;
                }
                _body.Position = position;
                SnapBodyForInteraction(_body, interaction.Type, terrain, standingHeight);
                _interactionFacing = facing;
                _body.Yaw = -facing;
                // Clears fence root-motion state so samples from an earlier climb never carry into
                // this one.
                _fenceRootDelta = default;
                _fenceAppliedDelta = default;
                _fenceClipEnded = false;
                // Other types begin use here; the gun already did so in the check above.
                if (interaction.Type != InteractionActivateType.StationaryGun)
                {
                    interaction.BeginUse();
                }
                else if (interaction.StationaryGun is { Weapon: null } unarmed)
                {
                    // A gun with no weapon goes to the host and gets no HeldGun, so
                    // MountedStationaryGun stays null and TickMountedGun only advances ballistics.
                    _host.OnUnarmedStationaryGun(unarmed);
                }
                else if (interaction.StationaryGun is { Weapon: { } weapon } gun)
                {
                    // Mounting clears the fired flag, wraps the gun's weapon in a HeldGun and aims
                    // the body along the barrel before the host drops its view tick pair and syncs
                    // the view.
                    _host.Weapons?.ClearFiredThisTick();
                    _mountedGun = new HeldGun(weapon, null);
                    gun.TickOccupied();
                    FaceAlongGun(gun);
                    _host.DropViewTickPair();
                    _host.SyncView();
                }
                // Starting a climb on an electrified fence can shock at once, through the same
                // cooldown as TouchFences.
                if (interaction.Type == InteractionActivateType.Fence && interaction.IsElectrified
                    && ElectricFenceContact.TryShock(ref _electricFenceCooldown, interaction) is { } shocked)
                {
                    _host.OnElectrifiedFenceTouched(shocked);
                }
                break;
        }
        // Cleared so the started interaction is not offered again this frame.
        Near = null;
    }

    internal static void SnapBodyForInteraction(PlayerBody body, InteractionActivateType type,
        IGroundHeightField terrain, double? standingHeight = null)
    {
        // Only timed in-place uses are snapped; fences, wires and the gun keep the pose they were
        // given.
        if (type is not (InteractionActivateType.DoorAction or InteractionActivateType.Computer
            or InteractionActivateType.Defuse or InteractionActivateType.Sabotage
            or InteractionActivateType.ChargePlant))
            return;
        if (standingHeight is { } height)
            body.Position = new Vector3d(body.Position.X, body.Position.Y, height);
        body.SnapInteractionToGround(terrain);
    }

    private void BeginWire(WorldInteraction wire)
    {
        var segment = wire.End - wire.Anchor;
        // A zero-length wire starts nothing, which also keeps Normalized off a zero vector.
        if (segment.LengthSquared == 0d)
            return;
        if (!IsSloped(segment))
        {
            BeginWireDrag(wire, segment);
            return;
        }
        var bodyPoint = wire.WireBodyPoint(_body.Eye, 3686.4);
        _wireDirection = segment.Normalized();
        // Flipped to point downhill (Z ≤ 0), so the body slides down whichever end is the anchor.
        if (_wireDirection.Z > 0d)
            _wireDirection = -_wireDirection;
        _wireSpeed = 0d;
        _body.BeginLadderTraversal();
        _body.Position = bodyPoint;
        _body.Yaw = (float)Math.Atan2(_wireDirection.X, _wireDirection.Y);
        _interactionFacing = -_body.Yaw;
        _activeInteraction = wire;
        _interactionTick = 0;
        _interactionUseArmed = false;
        wire.BeginUse();
        Near = null;
    }

    internal void Tick(IGroundHeightField terrain)
    {
        // Callers must tick only while an interaction is active.
        var interaction = _activeInteraction!;
        interaction.Use();
        var use = _input.IsSet(PlayerInputSlot.Interact);
        if (!use)
            _interactionUseArmed = true;
        // The gun and wires end on a second press after a release; other timed uses end as soon as
        // Interact is released.
        if (interaction.Type == InteractionActivateType.StationaryGun)
        {
            if (use && _interactionUseArmed)
            {
                End(false, terrain);
                return;
            }
            TickMountedGun();
            return;
        }
        if (interaction.Type == InteractionActivateType.Wire)
        {
            TickWire(terrain, use);
            return;
        }
        // A fence climb keeps going once started, even with Interact released.
        if (!use && interaction.Type != InteractionActivateType.Fence)
        {
            End(false, terrain);
            return;
        }
        _interactionTick++;
        if (interaction.Type == InteractionActivateType.Fence)
        {
            TickFence(interaction, terrain);
            return;
        }
        // With DurationTicks 60, the 60th counted tick completes the use.
        if (_interactionTick >= interaction.DurationTicks)
            End(true, terrain);
    }

    private void TickWire(IGroundHeightField terrain, bool use)
    {
        var wire = _activeInteraction!;
        if (IsSloped(wire.End - wire.Anchor))
        {
            // Because _wireDirection.Z ≤ 0, the first term is never negative: each tick adds the
            // slope gain and keeps 0.99 of the old speed, so speed approaches 100 times the gain.
            _wireSpeed = -_wireDirection.Z * 88.309761 + _wireSpeed * 0.99000001;
            _body.Position += _wireDirection * _wireSpeed;
        }
        else
        {
            TickWireDrag();
        }
        var segment = wire.End - wire.Anchor;
        // along is the projection fraction, 0 at Anchor and 1 at End. For a 30720-long wire the
        // margin is 0.1, so travel ends outside 0.1..0.9; short wires cap the margin at 0.49.
        var along = Vector3d.Dot(_body.Position - wire.Anchor, segment) / segment.LengthSquared;
        var margin = Math.Min(0.49, 3072d / segment.Length);
        if ((use && _interactionUseArmed) || along < margin || along > 1d - margin)
            End(false, terrain);
    }

    private void BeginWireDrag(WorldInteraction wire, Vector3d segment)
    {
        var direction = segment.Normalized();
        var mountPoint = wire.WireMountPoint(_body.Eye);
        var centre = (wire.Anchor + wire.End) * 0.5;
        // Faces the end farther from the mount point: mounting past the centre toward End points
        // the direction back toward Anchor.
        _wireDirection = Vector3d.Dot(mountPoint - centre, direction) > 0d ? -direction : direction;
        _wireSpeed = 0d;
        _wireDragDirection = 0;
        _wireStep = -1f;
        _wireStepCrossed = null;
        _pendingWireSound = null;
        _body.BeginLadderTraversal();
        _body.Position = wire.WireBodyPoint(_body.Eye, 2150.4);
        _body.Yaw = (float)Math.Atan2(_wireDirection.X, _wireDirection.Y);
        _interactionFacing = -_body.Yaw;
        _activeInteraction = wire;
        _interactionTick = 0;
        _interactionUseArmed = false;
        wire.BeginUse();
        Near = null;
    }

    private void TickWireDrag()
    {
        // Consuming a step event finishes the current drag step, so new input can start the next
        // one.
        if (_wireStepCrossed is { } crossed)
        {
            _wireStepCrossed = null;
            _wireStep = crossed;
            _wireDragDirection = 0;
        }
        // One direction is held until the next step event arrives.
        if (_wireDragDirection != 0)
            return;
        if (_input.IsSet(PlayerInputSlot.Forward))
            _wireDragDirection = 1;
        // Checked second, so Backward wins when both are held.
        if (_input.IsSet(PlayerInputSlot.Backward))
            _wireDragDirection = -1;
        if (_wireDragDirection != 0)
        {
            _pendingWireSound = $"wire_drag_{WireDragSounds[_wireDragSound] + 1}";
            // 0 becomes 1 and 1 becomes 0.
            _wireDragSound = (_wireDragSound - 1) & 1;
        }
    }

    /// <summary>
    /// Compares the vertical component of the unit direction with the sine of a fixed angle given
    /// in radians.
    /// </summary>
    private static bool IsSloped(Vector3d segment)
        => Math.Abs(segment.Normalized().Z) > Math.Sin(0.034906585);

    internal bool IsOnLevelWire => _activeInteraction is { Type: InteractionActivateType.Wire } wire
        && !IsSloped(wire.End - wire.Anchor);

    internal int WireDragDirection => _wireDragDirection;

    /// <summary>
    /// Each sound is handed out once.
    /// </summary>
    internal string? TakeWireDragSound()
    {
        var sound = _pendingWireSound;
        _pendingWireSound = null;
        return sound;
    }

    private void TickFence(WorldInteraction fence, IGroundHeightField terrain)
    {
        // AI hears the climb on every tick until the clip ends or the duration runs out.
        if (!_fenceClipEnded && _interactionTick < fence.DurationTicks)
        {
            _host.OnAiNoise(AiEvent.FenceClimb);
            return;
        }
        // The fall starts from the last applied root-motion delta, not the one still held back.
        _body.BeginFallFromVault(_body.Position, _fenceAppliedDelta);
        End(false, terrain);
    }

    private void TickMountedGun()
    {
        // Impacts are cleared and ballistics advance every tick, even without a mounted HeldGun.
        _shots.ClearImpacts();
        if (_mountedGun is null || MountedStationaryGun is not { } gun)
        {
            _shots.TickBallistics();
            return;
        }
        gun.TickOccupied();
        FaceAlongGun(gun);
        // Fires only while Fire is held and the gun has either a negative Ammunition value or
        // rounds remaining.
        var trigger = _input.IsSet(PlayerInputSlot.Fire) && (gun.Ammunition < 0 || gun.RemainingAmmunition > 0);
        _mountedGun.Tick(trigger);
        var orientation = gun.GunOrientation;
        // The orientation columns are read as right, forward and up.
        var right = new Vector3f(orientation.M11, orientation.M21, orientation.M31);
        var forward = new Vector3f(orientation.M12, orientation.M22, orientation.M32);
        var up = new Vector3f(orientation.M13, orientation.M23, orientation.M33);
        var shot = _mountedGun.Fire(trigger, gun.MuzzlePosition, forward, right, up, _random, null);
        // A round is consumed only when a shot fires, but RecordShot also runs on ticks that do
        // not fire.
        if (shot.Fired)
            gun.ConsumeRound();
        gun.RecordShot(shot.Fired, shot.RecoilX, shot.RecoilZ);
        if (shot.Fired)
            _shots.ResolveMountedRounds(shot.Projectiles, _mountedGun.Weapon);
        _shots.TickBallistics();
        _host.SyncView();
    }

    internal void FaceAlongGun(AiStationaryGun gun)
    {
        var orientation = gun.GunOrientation;
        // M32 is clamped before Asin so rounding outside -1..1 cannot yield NaN.
        _body.Yaw = MathF.Atan2(orientation.M12, orientation.M22);
        _body.Pitch = Math.Clamp(MathF.Asin(Math.Clamp(orientation.M32, -1f, 1f)), -1.553343f, 1.553343f);
    }

    internal void End(bool completed, IGroundHeightField terrain)
    {
        var interaction = _activeInteraction!;
        if (completed)
        {
            interaction.CompleteUse();
            if (interaction.Door is not null)
                _host.OnAiNoise(AiEvent.DoorOpened);
            _host.OnTaskActivated(((GameTask)interaction.Task).Id);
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
        // Facing is re-derived from the final yaw for the locomotion that follows.
        _interactionFacing = -_body.Yaw;
        RestoreBodyAfterInteraction(_body, interaction.Type, terrain);
        _host.MarkPoseChanged();
        _host.SyncView();
    }

    internal static void RestoreBodyAfterInteraction(PlayerBody body, InteractionActivateType type, IGroundHeightField terrain)
    {
        // Only wires put the body into ladder traversal in this class, so only they end it here.
        if (type == InteractionActivateType.Wire)
            body.EndLadderTraversal();
    }

    private static bool DoorNeedsPicking(WorldInteraction interaction)
        => interaction.Type == InteractionActivateType.DoorAction && interaction.IsLocked;

    private static InteractionPromptTarget Describe(WorldInteraction interaction, Vector3d eye, float tickBlend, float? progress)
        => new(((GameTask)interaction.Task).Id, interaction.Type, interaction.ActionSprite,
            interaction.MarkerPoint(eye, tickBlend), interaction.DurationTicks, DoorNeedsPicking(interaction),
            interaction.Door is { IsFullyClosed: false }, progress);
}
