/*
 * Keeps the state and geometry of one placed interactive object whose behaviour is picked by its
 * activate type. Once per tick, Run dispatches on that type: it reads the moving offset, takes the
 * on or electrified value from a mirrored value or a condition, ends press and use pulses after
 * two ticks, and emits switch and fence sound events. Press, BeginUse, CancelUse and CompleteUse,
 * and the server-mirrored forms of press and finish, stamp their changes with Clock. The geometry
 * queries all work in the object's local frame, which Orientation maps into and its transpose maps
 * back out of. MarkLevelStart, ResetToLevelStart and Exchange all move the same state through one
 * Start record.
 */
using FentaTec.Engine.Tasks;
using FentaTec.Core.Numerics;
using FentaTec.Game.Ai;
using FentaTec.Game.Saves;

namespace FentaTec.Game.World;

/// <summary>
/// A placed map object that plays a task: a terminal, a wall
/// switch, a cabinet, a door, an electrified fence, a mounted gun,
/// a wire or a charge spot. The player aims at one to act on it.
/// </summary>
public sealed class WorldInteraction : IExchangedState, ISavedState
{
    public const int FenceTraversalTicks = 180;
    public const string SwitchSound = "switch";
    public const string FenceSound = "elfence_loop";
    /// <summary>
    /// Default drop below the cable that WireBodyPoint applies when no drop is given.
    /// </summary>
    public const double ZiplineDrop = 3686.4;
    public const double WireDragDrop = 2150.4;
    /// <summary>
    /// Distance kept clear at each end of the wire by IsPastWireEnd and WireBodyPoint.
    /// </summary>
    public const double WireEndMargin = 3072d;

    /// <summary>
    /// Identity token that BeginUse mounts the stationary gun with, so IsPlayerUsingStationaryGun
    /// can tell this object's user apart from other occupants.
    /// </summary>
    private readonly object _userOccupant = new object();

    private int _pressStamp;
    private bool _humming;
    private int _useStamp;
    private int _completeStamp;
    /// <summary>
    /// Set by SetPressHandler and invoked only by a local Press, not by PressAsServerDid.
    /// </summary>
    private Action? _onPress;
    /// <summary>
    /// Authored wire origin without the moving offset; WireOrigin adds the offset.
    /// </summary>
    private Vector3d _wireOrigin;

    public ScriptFlag InUse { get; } = new(false);
    public ScriptFlag Pressed { get; } = new(false);

    public bool IsOn { get; set; } = true;
    public bool LastOn { get; set; } = true;

    public Matrix3f PlacedOrientation { get; private set; } = Matrix3f.Identity;

    /// <summary>
    /// Tick source for every press, use and completion stamp; until it is replaced it returns 0, so
    /// all stamps are 0.
    /// </summary>
    public Func<int> Clock { get; set; } = () => 0;

    public WorldInteraction(DeclaredTask task, InteractionActivateType type, Vector3d anchor, Vector3d end, Matrix3f orientation, float facing, int durationTicks, string actionSprite, PlacedDoor door, bool isPickable, AiStationaryGun stationaryGun, Vector3d localBoundsMinimum, Vector3d localBoundsMaximum, bool hasLocalBounds, Vector3d markerPoint, Vector3d markerLocal, int placedTaskId = -1, int activateAnimation = -1)
    {
        Task = task;
        Type = type;
        _placedDoor = door;
        // Hands the door this object's RunDoorConditions, so the door's own update runs the open,
        // close and lock conditions attached through SetConditions.
        door?.Conditions = RunDoorConditions;
        _authoredMarker = markerPoint;
        _markerLocal = markerLocal;
        _authoredAnchor = anchor;
        _authoredEnd = end;
        Orientation = orientation;
        Facing = facing;
        DurationTicks = durationTicks;
        ActionSprite = actionSprite;
        IsPickable = isPickable;
        StationaryGun = stationaryGun;
        LocalBoundsMinimum = localBoundsMinimum;
        LocalBoundsMaximum = localBoundsMaximum;
        HasLocalBounds = hasLocalBounds;
        PlacedTaskId = placedTaskId;
        ActivateAnimation = activateAnimation;
    }

    public void MarkLevelStart()
    {
        // Records the current values as the level-start snapshot; Exchange also calls this to
        // capture a live copy before writing.
        _start = new Start(_pressStamp, _humming, _useStamp, _completeStamp, _wireOrigin, _offset,
            Pressed.Value, Pressed.Last, InUse.Value, InUse.Last, IsOn, IsElectrified, IsCompleted,
            CompletedThisTick, IsSearched, IsPicked, IsLocked, IsDestroyed, MirroredOn, MirroredElectrified,
            PlacedFacing, LastOn, LastDestroyed, ModelSlot, PlacedPosition, PlacedOrientation);
    }

    public void ResetToLevelStart()
    {
        // Copies every field of the snapshot back, including the offset and the switch model slot,
        // so geometry and visuals match the recorded moment until the next Run.
        Start start = _start;
        _pressStamp = start.PressStamp;
        _humming = start.Humming;
        _useStamp = start.UseStamp;
        _completeStamp = start.CompleteStamp;
        _wireOrigin = start.WireOrigin;
        _offset = start.Offset;
        Pressed.Restore(start.Pressed, start.LastPressed);
        InUse.Restore(start.InUse, start.LastInUse);
        IsOn = start.IsOn;
        IsElectrified = start.IsElectrified;
        IsCompleted = start.IsCompleted;
        CompletedThisTick = start.CompletedThisTick;
        IsSearched = start.IsSearched;
        IsPicked = start.IsPicked;
        IsLocked = start.IsLocked;
        IsDestroyed = start.IsDestroyed;
        MirroredOn = start.MirroredOn;
        MirroredElectrified = start.MirroredElectrified;
        PlacedFacing = start.PlacedFacing;
        LastOn = start.LastOn;
        LastDestroyed = start.LastDestroyed;
        ModelSlot = start.ModelSlot;
        PlacedPosition = start.PlacedPosition;
        PlacedOrientation = start.PlacedOrientation;
    }

    void IExchangedState.Exchange(StateExchange exchange)
    {
        // Keeps the real level-start snapshot aside, because the exchange borrows _start to carry
        // the live state.
        Start kept = _start;
        MarkLevelStart();
        Start current = _start;
        // Each field goes through the exchange in this fixed order. Writing emits the current
        // value, and reading returns the stored one, so the order must stay the same in both
        // directions or fields are read into the wrong members.
        _start = new Start(
            exchange.Int(current.PressStamp),
            exchange.Bool(current.Humming),
            exchange.Int(current.UseStamp),
            exchange.Int(current.CompleteStamp),
            exchange.Position(current.WireOrigin),
            exchange.Position(current.Offset),
            exchange.Bool(current.Pressed),
            exchange.Bool(current.LastPressed),
            exchange.Bool(current.InUse),
            exchange.Bool(current.LastInUse),
            exchange.Bool(current.IsOn),
            exchange.Bool(current.IsElectrified),
            exchange.Bool(current.IsCompleted),
            exchange.Bool(current.CompletedThisTick),
            exchange.Bool(current.IsSearched),
            exchange.Bool(current.IsPicked),
            exchange.Bool(current.IsLocked),
            exchange.Bool(current.IsDestroyed),
            exchange.Bool(current.MirroredOn),
            exchange.Bool(current.MirroredElectrified),
            exchange.Real(current.PlacedFacing),
            exchange.Bool(current.LastOn),
            exchange.Bool(current.LastDestroyed),
            exchange.Int(current.ModelSlot),
            exchange.Position(current.PlacedPosition),
            exchange.Frame(current.PlacedOrientation));
        // Only on a read do the values taken in become the live state; a write leaves the object
        // unchanged.
        if (exchange.IsReading)
        {
            ResetToLevelStart();
        }

        // Puts back the level-start snapshot, so exchanging never changes what ResetToLevelStart
        // restores.
        _start = kept;
    }

    public DeclaredTask Task { get; }
    public InteractionActivateType Type { get; }

    private readonly Vector3d _authoredAnchor;
    /// <summary>
    /// The authored point moved by the offset that the last Run took; End and WireOrigin follow the
    /// same rule.
    /// </summary>
    public Vector3d Anchor => _authoredAnchor + _offset;
    private readonly Vector3d _authoredEnd;
    public Vector3d End => _authoredEnd + _offset;
    public Matrix3f Orientation { get; }
    public float Facing { get; }

    /// <summary>Ticks the verb takes.</summary>
    public int DurationTicks { get; }
    public string ActionSprite { get; }
    public DoorState? Door => _placedDoor?.State;

    public bool IsPickable { get; }
    public AiStationaryGun? StationaryGun { get; }

    public Vector3d LocalBoundsMinimum { get; }
    public Vector3d LocalBoundsMaximum { get; }
    public bool HasLocalBounds { get; }
    /// <summary>
    /// True only while the use is active and the gun is held by this object's own occupant token.
    /// </summary>
    public bool IsPlayerUsingStationaryGun => StationaryGun is not null && InUse.Value && StationaryGun.IsOccupiedBy(_userOccupant);

    public bool IsElectrified { get; private set; }

    public bool IsCompleted { get; private set; }

    internal void CompleteForTesting()
    {
        IsCompleted = true;
    }

    public bool CompletedThisTick { get; private set; }

    /// <summary>
    /// Whether a cabinet has been searched.
    /// </summary>
    public bool IsSearched { get; set; }

    /// <summary>
    /// Whether a door has been picked by a completed use.
    /// </summary>
    public bool IsPicked { get; private set; }

    /// <summary>
    /// Whether a door is locked, kept apart from <see cref="IsPicked"/>.
    /// </summary>
    public bool IsLocked { get; private set; }

    /// <summary>
    /// Whether a switch has been destroyed by a weapon hit.
    /// </summary>
    public bool IsDestroyed { get; set; }

    public bool? MirroredOn { get; set; }
    public bool? MirroredElectrified { get; set; }

    public float PlacedFacing { get; private set; }

    /// <summary>
    /// Only a local Press sets the stamp, so this is false until one happens. With a press at tick
    /// 200 and a clock of 205, a window of 5 is true and a window of 4 is false.
    /// </summary>
    public bool PressedHereWithin(int ticks) => _ownPressStamp is int stamp && Clock() - stamp <= ticks;

    /// <summary>
    /// Mirrors a press made elsewhere; unlike Press it does not set the local press stamp or call
    /// the press handler.
    /// </summary>
    public void PressAsServerDid()
    {
        Pressed.Shift(true);
        _pressStamp = Clock();
    }

    /// <summary>
    /// Applies the result of a completed use without dismounting the gun, clearing InUse, toggling
    /// the door or skipping an already completed Generic object.
    /// </summary>
    public void FinishAsServerDid()
    {
        CompletedThisTick = true;
        _completeStamp = Clock();
        switch (Type)
        {
            case InteractionActivateType.Door: IsPicked = true; break;
            case InteractionActivateType.Cabinet: IsSearched = true; break;
            default: IsCompleted = true; break;
        }
    }

    public bool LastDestroyed { get; set; }

    public bool IsDestructable { get; init; }

    public Vector3d TaskPosition { get; init; }

    /// <summary>The model slot the switch currently shows.</summary>
    public int ModelSlot { get; private set; }

    public (float, float)? FenceSpan { get; init; }

    public Action<InteractionSoundEvent>? Sounds { get; set; }

    public bool IsExplodable { get; init; }

    public int ActivateAnimation { get; }

    public int PlacedTaskId { get; }

    public Vector3d? PlacedPosition { get; private set; }

    public bool IsInWorld => ConditionalContainerGate.IsTaskActive(Task);

    /// <summary>
    /// Doors stay available while locked if they can be picked. Fences are available only while not
    /// electrified. Types not listed are always available.
    /// </summary>
    public bool IsAvailable => Type switch
    {
        InteractionActivateType.Terminal or
            InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive => IsOn,
        InteractionActivateType.Fence => !IsElectrified,
        InteractionActivateType.Door => !IsLocked || IsPickable,
        InteractionActivateType.Switch => !IsDestroyed,
        _ => true,
    };

    public bool WeaponHit()
    {
        // Only a destructible switch that is still intact reacts, so a second hit returns false.
        if (Type != InteractionActivateType.Switch || !IsDestructable || IsDestroyed)
        {
            return false;
        }

        IsDestroyed = true;
        return true;
    }

    /// <summary>
    /// Where the use prompt is drawn, seen from <paramref name="eye"/> at a moment between ticks: on
    /// a door, fence or wire the point of it nearest the eye, elsewhere the centre of the model's
    /// bounds; either carried by the offset presented for that moment, or the tick's own offset
    /// where nothing presents one.
    /// </summary>
    public Vector3d MarkerPoint(Vector3d eye, float tickBlend)
    {
        // Uses the offset presented for the render moment when one is set, and otherwise the
        // offset of the last tick.
        Vector3d presented = _presentedOffset?.Invoke(tickBlend) ?? _offset;
        // CandidatePoint already includes the tick offset, so that offset is taken off here before
        // the presented offset is added. This keeps the offset from being counted twice.
        Vector3d point = Type is InteractionActivateType.Door or InteractionActivateType.Fence or InteractionActivateType.Wire
            ? CandidatePoint(eye) - _offset
            : _authoredMarker;
        return point + presented;
    }

    public Vector3d CandidatePoint(Vector3d from)
    {
        if (Type == InteractionActivateType.Door)
        {
            // A door's candidate keeps the eye's local X and Z and moves Y to zero, placing the
            // prompt on the door's plane across from the eye.
            Vector3d local = Orientation.Transform(from - Anchor);
            return Anchor + Orientation.Transposed().Transform(new Vector3d(local.X, 0d, local.Z));
        }

        if (Type == InteractionActivateType.Fence && HasLocalBounds)
        {
            // Clamps the eye into the fence's local box; each minimum must not exceed its maximum,
            // or Math.Clamp throws.
            Vector3d local = Orientation.Transform(from - Anchor);
            Vector3d clamped = new Vector3d(
                Math.Clamp(local.X, LocalBoundsMinimum.X, LocalBoundsMaximum.X),
                Math.Clamp(local.Y, LocalBoundsMinimum.Y, LocalBoundsMaximum.Y),
                Math.Clamp(local.Z, LocalBoundsMinimum.Z, LocalBoundsMaximum.Z));
            return Anchor + Orientation.Transposed().Transform(clamped);
        }

        // A wire whose End equals its Anchor has no axis, so it falls back to the anchor like
        // every other type.
        if (Type != InteractionActivateType.Wire || End == Anchor)
        {
            return Anchor;
        }

        // Math.Max keeps the clamp range valid when the end coordinate lies below the start,
        // because Math.Clamp throws if min exceeds max.
        double along = Math.Clamp(WireCoordinate(from), WireStartLocalY, Math.Max(WireStartLocalY, WireEndLocalY));
        return WireOrigin + WireAxis * along;
    }

    public Vector3d WireOrigin => _wireOrigin + _offset;

    public Vector3d WireOriginAuthored
    {
        get => _wireOrigin;
        init => _wireOrigin = value;
    }

    public double WireStartLocalY { get; init; }
    public double WireEndLocalY { get; init; }

    /// <summary>
    /// A zero-length wire gets the unit +Y axis, so normalising never divides by zero.
    /// </summary>
    public Vector3d WireAxis => End == Anchor ? new Vector3d(0d, 1d, 0d) : (End - Anchor).Normalized();

    public Vector3d WireUp => WireTransform.CableUp(WireAxis);

    /// <summary>
    /// Signed distance of the point along the wire axis, measured from the current wire origin.
    /// </summary>
    public double WireCoordinate(Vector3d origin) => Vector3d.Dot(origin - WireOrigin, WireAxis);

    /// <summary>
    /// True outside the band kept clear at both ends; a NaN coordinate fails the upper test and
    /// counts as past. With start 0, end 20480 and a margin of 3072, the value 2000 is past and
    /// 10000 is not.
    /// </summary>
    public bool IsPastWireEnd(double coordinate) =>
        coordinate < WireStartLocalY + WireEndMargin || !(coordinate <= WireEndLocalY - WireEndMargin);

    public Vector3d WireBodyPoint(Vector3d origin, double drop = ZiplineDrop)
    {
        if (Type != InteractionActivateType.Wire || End == Anchor)
        {
            return Anchor;
        }

        double coordinate = WireCoordinate(origin);
        double first = WireStartLocalY + WireEndMargin;
        double last = WireEndLocalY - WireEndMargin;
        // Pins the coordinate into [start+margin, end−margin] without Math.Clamp, so a wire
        // shorter than two margins does not throw, and NaN lands on the last value. With the same
        // numbers, 1000 becomes 3072.
        double along = coordinate < first ? first : !(coordinate <= last) ? last : coordinate;
        return WireOrigin + WireAxis * along - WireUp * drop;
    }

    public (Vector3d, float) BodyPose(Vector3d from)
    {
        // The sign of the local Y decides which side of a door the player stands on; that side
        // picks both the offset and a facing turned by pi.
        Vector3d local = Orientation.Transform(from - Anchor);
        switch (Type)
        {
            case InteractionActivateType.Door:
                return local.Y >= 0d
                    ? Pose(new Vector3d(-409.6, 2949.12, 0d), Facing + MathF.PI)
                    : Pose(new Vector3d(-409.6, -2949.12, 0d), Facing);
            case InteractionActivateType.Cabinet:
                return Pose(new Vector3d(778.24, 2457.6, 0d), Facing + MathF.PI);
            case InteractionActivateType.Terminal:
                return Pose(new Vector3d(0d, 2764.8, 0d), Facing + MathF.PI);
            case InteractionActivateType.StationaryGun:
                return StationaryGunPose(from);
            case InteractionActivateType.Generic:
                return Pose(new Vector3d(0d, 3481.6, 0d), Facing + MathF.PI);
            case InteractionActivateType.PlaceExplosive:
                return UntracedPlantPose(from);
            case InteractionActivateType.Fence:
                return FenceMountPose(from);
            default:
                // Switches, wires and other types not listed keep the caller's position and the
                // authored facing.
                return (from, Facing);
        }
    }

    private (Vector3d, float) FenceMountPose(Vector3d from)
    {
        Vector3d local = Orientation.Transform(from - Anchor);
        bool front = local.Y >= 0d;
        // Sits at a fixed height on the player's side of the fence, sliding along X within the
        // bounds when bounds exist.
        Vector3d mount = new Vector3d(ClampFenceX(local.X), front ? 2457.6 : -2457.6, 3891.2);
        return (Anchor + Orientation.Transposed().Transform(mount), front ? Facing + MathF.PI : Facing);
    }

    public ChargePlantPose PlantPose(Vector3d eye, WorldTraceCast? trace)
    {
        // Without a trace hit, the contact stays at the eye and the normal is the direction to the
        // anchor.
        Vector3d target = Anchor;
        Vector3d contact = eye;
        Vector3d toTarget = target - eye;
        Vector3d normal = toTarget;
        if (trace is not null)
        {
            WorldTraceRequest request = new WorldTraceRequest(eye, target, WorldTraceMask.World, null, null, false, false, null, false);
            if (trace(in request, out WorldTraceHit hit))
            {
                contact = hit.Position;
                normal = new Vector3d(hit.Normal.X, hit.Normal.Y, hit.Normal.Z);
            }
        }

        // A normal with zero X takes the heading +-pi/2 by the sign of its Y (0 when Y is zero too)
        // without calling Atan2. The facing is the normal's heading plus a quarter turn.
        float facing = (normal.X == 0d ? Math.Sign(normal.Y) * MathF.PI / 2f : (float)Math.Atan2(normal.Y, normal.X)) + MathF.PI / 2f;
        // Backs the body off 2048 units from the contact toward the eye; when the eye is on the
        // anchor, the zero direction leaves the contact unchanged. For a normal of (1,0,0), Atan2
        // gives 0, so the facing is pi/2.
        Vector3d back = toTarget.LengthSquared > 0d ? toTarget.Normalized() * 2048d : default;
        return new ChargePlantPose(contact - back, facing, contact);
    }

    private (Vector3d, float) UntracedPlantPose(Vector3d eye)
    {
        ChargePlantPose pose = PlantPose(eye, null);
        return (pose.Position, pose.Facing);
    }

    public void PlaceTask(Vector3d contact, float facing)
    {
        // An object with no placed task, the default id −1, ignores placement.
        if (PlacedTaskId < 0)
        {
            return;
        }

        PlacedPosition = contact;
        PlacedFacing = facing;
        // The orientation is built from a quarter turn on the first angle and the given facing,
        // through the scene's own conversion.
        PlacedOrientation = WorldScene.ToOrientation(new Vector3f(MathF.PI / 2f, 0f, facing));
    }

    private (Vector3d, float) Pose(Vector3d localOffset, float facing) =>
        (Anchor + Orientation.Transposed().Transform(localOffset), facing);

    private (Vector3d, float) StationaryGunPose(Vector3d from)
    {
        // The gun's position is used when there is one, and the authored anchor otherwise; both
        // are moved by the offset.
        Vector3d origin = (StationaryGun?.Position ?? _authoredAnchor) + _offset;
        bool front = Orientation.Transform(from - origin).Y >= 0d;
        Vector3d side = Orientation.Transposed().Transform(new Vector3d(0d, front ? 2867.2 : -2867.2, 0d));
        // The height is taken from the caller, so only X and Y move to the side of the gun.
        return (new Vector3d(origin.X + side.X, origin.Y + side.Y, from.Z), front ? Facing + MathF.PI : Facing);
    }

    private double ClampFenceX(double x) =>
        HasLocalBounds ? Math.Clamp(x, LocalBoundsMinimum.X, LocalBoundsMaximum.X) : x;

    public bool CanOfferFrom(Vector3d from)
    {
        if (Type == InteractionActivateType.Door)
        {
            Vector3d local = Orientation.Transform(from - Anchor);
            // A door offers from a local box, X between −4096 and 1843.2 and Z within ±4096; Y is
            // not tested, so both faces qualify.
            return local.X > -4096d && local.X < 1843.2 && local.Z > -4096d && local.Z < 4096d;
        }

        if (Type is InteractionActivateType.Wire or InteractionActivateType.Fence)
        {
            return true;
        }

        if (Type == InteractionActivateType.StationaryGun && StationaryGun is { } gun)
        {
            if (gun.IsOccupied)
            {
                // An occupied gun is never offered to anyone else.
                return false;
            }

            Matrix3f turned = gun.TurnedOrientation;
            Vector3d offset = from - Anchor;
            // Dot product of the offset with the second column of the gun's turned orientation;
            // the gun is offered only from the non-negative side.
            return turned.M12 * offset.X + turned.M22 * offset.Y + turned.M32 * offset.Z >= 0d;
        }

        if (Type is InteractionActivateType.Switch or InteractionActivateType.Terminal)
        {
            Vector3d local = Orientation.Transform(from - Anchor);
            return local.Y > 0d && Math.Abs(local.X) < 3072d;
        }

        if (Type is InteractionActivateType.Generic or InteractionActivateType.Cabinet)
        {
            Vector3d local = Orientation.Transform(from - Anchor);
            return local.Y > 0d && Math.Abs(local.X) < 8192d;
        }

        // Reached only by the remaining types, which always offer, and by a StationaryGun with no
        // gun attached.
        if (Type != InteractionActivateType.StationaryGun)
        {
            return true;
        }

        Vector3d delta = from - Anchor;
        // With no gun to ask, front and side directions come from the authored facing. The player
        // must be in front and within 8192 units to the side.
        Vector3d forward = new Vector3d(Math.Sin(Facing), Math.Cos(Facing), 0d);
        Vector3d across = new Vector3d(Math.Cos(Facing), -Math.Sin(Facing), 0d);
        return Vector3d.Dot(delta, forward) > 0d && Math.Abs(Vector3d.Dot(delta, across)) < 8192d;
    }

    /// <summary>Runs the object's per-tick conditions.</summary>
    public void Run(int now)
    {
        switch (Type)
        {
            case InteractionActivateType.Switch: RunSwitch(now); break;
            case InteractionActivateType.Terminal:
            case InteractionActivateType.Generic:
            case InteractionActivateType.PlaceExplosive:
                RunTimed(now); break;
            case InteractionActivateType.Cabinet: RunCabinet(now); break;
            case InteractionActivateType.Fence: RunFence(); break;
            default:
                RunHeld();
                break;
        }
    }

    public void RunSwitch(int now)
    {
        TakeOffset();
        // A mirrored value wins over the condition. When both are missing, or the condition yields
        // null, IsOn keeps its value.
        if ((MirroredOn ?? _onCondition?.Invoke()) is bool on)
        {
            IsOn = on;
        }

        // The press pulse lasts two ticks; a press at tick 100 is ended by the tick-103 Run.
        if (now > _pressStamp + 2)
        {
            Pressed.EndPulse();
        }

        if (IsOn != LastOn || Pressed.Value != Pressed.Last || IsDestroyed != LastDestroyed)
        {
            // Slot 4 is destroyed. On gives 0, or 1 while pressed. Off gives 2, or 3 while
            // pressed. The slot is recomputed only when the on, pressed or destroyed state changed
            // since the last tick.
            ModelSlot = IsDestroyed ? 4 : IsOn ? (Pressed.Value ? 1 : 0) : (Pressed.Value ? 3 : 2);
            if (ModelSlot == 0)
            {
                // The switch sound plays only when a change lands on slot 0, at the task position
                // moved by the offset.
                Sound(InteractionSound.Played, SwitchSound, TaskPosition + _offset);
            }
        }

        // These become the comparison values for the next tick's change test.
        LastOn = IsOn;
        LastDestroyed = IsDestroyed;
    }

    public void RunTimed(int now)
    {
        TakeOffset();
        if ((MirroredOn ?? _onCondition?.Invoke()) is bool on)
        {
            IsOn = on;
        }

        ClearUse(now);
        // Clears the completion flag once more than two ticks have passed since it was set.
        if (now > _completeStamp + 2)
        {
            CompletedThisTick = false;
        }
    }

    public void RunCabinet(int now)
    {
        TakeOffset();
        ClearUse(now);
    }

    public void RunFence()
    {
        TakeOffset();
        // With no mirrored value and no condition, or a condition that yields null, the fence
        // counts as not electrified.
        IsElectrified = MirroredElectrified ?? _electricCondition?.Invoke() ?? false;
        RunFenceHum();
        InUse.CommitTick();
    }

    public void RunHeld()
    {
        TakeOffset();
        InUse.CommitTick();
    }

    private void TakeOffset()
    {
        // Without a dynamic offset source, the object goes back to its authored place.
        _offset = _dynamicOffset?.Invoke() ?? default;
    }

    private void RunFenceHum()
    {
        // Stopping sends the stop event with no sound name or position as soon as the power drops.
        if (_humming && !IsElectrified)
        {
            _humming = false;
            Sound(InteractionSound.AreaStopped, string.Empty, default);
            return;
        }

        // Hum starts only when a span is set, so a fence without FenceSpan never hums.
        if (!_humming && IsElectrified && FenceSpan is (float minimum, float maximum))
        {
            _humming = true;
            // The emitter sits at the span's midpoint on local X and 8192 up on local Z. A span of
            // −4096..4096 gives a midpoint of 0 and an X extent of 8192/8192+1.5 = 2.5.
            double middle = ((double)maximum + minimum) * 0.5;
            Vector3f local = Orientation.Transposed().Transform(new Vector3f((float)middle, 0f, 8192f));
            Sounds?.Invoke(new InteractionSoundEvent(Task, InteractionSound.AreaStarted, FenceSound,
                TaskPosition + new Vector3d(local.X, local.Y, local.Z), Orientation,
                new Vector3d(((double)maximum - minimum) / 8192d + 1.5, 1.75, 2d)));
        }
    }

    private void Sound(InteractionSound what, string sound, Vector3d at)
    {
        Sounds?.Invoke(new InteractionSoundEvent(Task, what, sound, at, Matrix3f.Identity, default));
    }

    private void ClearUse(int now)
    {
        // Use lasts only while Use is called again within two ticks: a use stamped at 50 is
        // cleared at 53. This is how the timed types and cabinets end a use.
        if (now > _useStamp + 2)
        {
            InUse.Value = false;
        }

        InUse.CommitTick();
    }

    private void RunDoorConditions()
    {
        _placedDoor.State.RunConditions(_openCondition, _closeCondition);
        // The lock passes through as a byte that DoorExpressions.Lock may rewrite, given whether
        // the door was picked and the locked condition.
        byte locked = IsLocked ? (byte)1 : (byte)0;
        DoorExpressions.Lock(ref locked, IsPicked, _lockedCondition);
        IsLocked = locked != 0;
    }

    private Func<bool?>? _onCondition;
    private Func<double>? _lockedCondition;
    private Func<bool>? _openCondition;
    private Func<bool>? _closeCondition;
    private Func<bool?>? _electricCondition;

    /// <summary>
    /// Attaches the object's conditions. A missing condition leaves the
    /// default: on, not electrified, not locked.
    /// </summary>
    public void SetConditions(Func<bool?>? on, Func<double>? locked,
        Func<bool>? open = null, Func<bool>? close = null, Func<bool?>? electric = null)
    {
        _onCondition = on;
        _lockedCondition = locked;
        _openCondition = open;
        _closeCondition = close;
        _electricCondition = electric;
        // The conditions are checked right away, so the on, electrified and lock states are
        // correct before the first Run. A locked value is truncated to an integer and then to a
        // byte, so 2.7 locks and 0.4 does not.
        IsOn = on?.Invoke() ?? true;
        IsElectrified = electric?.Invoke() ?? false;
        IsLocked = locked != null && (byte)(long)locked() != 0;
    }

    public void SetDynamicOffset(Func<Vector3d>? offset) => _dynamicOffset = offset;

    public void SetPresentedOffset(Func<float, Vector3d>? offset) => _presentedOffset = offset;

    private Func<Vector3d>? _dynamicOffset;
    private Func<float, Vector3d>? _presentedOffset;
    private Vector3d _offset;
    private readonly PlacedDoor? _placedDoor;
    private readonly Vector3d _authoredMarker;
    private readonly Vector3d _markerLocal;
    private Start _start;
    private int? _ownPressStamp;

    public void SetPressHandler(Action handler) => _onPress = handler;

    /// <summary>
    /// Tests whether a straight segment crosses the electrified fence's
    /// local volume, widened by the electrode margin.
    /// </summary>
    public bool SegmentTouchesFence(Vector3d from, Vector3d to)
    {
        if (Type != InteractionActivateType.Fence || !IsElectrified || !HasLocalBounds)
        {
            return false;
        }

        const double electrodeMargin = 2252.8d;
        // Both ends of the segment go into fence-local space, where the box is aligned with the
        // axes. The segment is then followed as a + t·direction for t in [0,1].
        Vector3d a = Orientation.Transform(from - Anchor);
        Vector3d direction = Orientation.Transform(to - Anchor) - a;
        double enter = 0d;
        double exit = 1d;
        // Each axis narrows the shared [enter, exit] interval, and the test stops at the first
        // axis that leaves it empty. The margin widens each side, so bounds of −4096..4096 become
        // −6348.8..6348.8.
        return Slab(a.X, direction.X, LocalBoundsMinimum.X - electrodeMargin, LocalBoundsMaximum.X + electrodeMargin, ref enter, ref exit) &&
               Slab(a.Y, direction.Y, LocalBoundsMinimum.Y - electrodeMargin, LocalBoundsMaximum.Y + electrodeMargin, ref enter, ref exit) &&
               Slab(a.Z, direction.Z, LocalBoundsMinimum.Z - electrodeMargin, LocalBoundsMaximum.Z + electrodeMargin, ref enter, ref exit);
    }

    /// <summary>
    /// A zero-length segment reduces every axis to a containment check.
    /// </summary>
    public bool PointTouchesFence(Vector3d point) => SegmentTouchesFence(point, point);

    private static bool Slab(double origin, double direction, double minimum, double maximum, ref double enter, ref double exit)
    {
        // A segment parallel to this slab can only touch it if it already lies between its planes.
        if (Math.Abs(direction) < double.Epsilon)
        {
            return origin >= minimum && origin <= maximum;
        }

        double first = (minimum - origin) / direction;
        double second = (maximum - origin) / direction;
        // Swapping lets a negative direction still give the near plane as first.
        if (first > second)
        {
            (first, second) = (second, first);
        }

        enter = Math.Max(enter, first);
        exit = Math.Min(exit, second);
        return enter <= exit;
    }

    public void Press()
    {
        Pressed.Shift(true);
        _pressStamp = Clock();
        _ownPressStamp = _pressStamp;
        _onPress?.Invoke();
    }

    public void Use()
    {
        InUse.Value = true;
        _useStamp = Clock();
    }

    /// <summary>
    /// These types let ClearUse end the use, so CancelUse and CompleteUse leave InUse set for them.
    /// </summary>
    private bool UseDecays => Type is InteractionActivateType.Terminal or InteractionActivateType.Cabinet
        or InteractionActivateType.Generic or InteractionActivateType.PlaceExplosive;

    public bool BeginUse()
    {
        // When the gun refuses the mount, for example because someone else holds it, the use does
        // not start.
        if (StationaryGun is not null && !StationaryGun.TryMount(_userOccupant))
        {
            return false;
        }

        Use();
        return true;
    }

    public void CancelUse()
    {
        StationaryGun?.Dismount(_userOccupant);
        if (!UseDecays)
        {
            InUse.Value = false;
        }
    }

    public void CompleteUse()
    {
        // A completed Generic object ignores further completions, so it keeps its stamp and the
        // gun stays mounted.
        if (Type == InteractionActivateType.Generic && IsCompleted)
        {
            return;
        }

        StationaryGun?.Dismount(_userOccupant);
        if (!UseDecays)
        {
            InUse.Value = false;
        }

        CompletedThisTick = true;
        _completeStamp = Clock();
        switch (Type)
        {
            // A finished door use marks the door as picked and flips it open or shut.
            case InteractionActivateType.Door:
                IsPicked = true;
                Door?.Toggle();
                break;
            case InteractionActivateType.Cabinet: IsSearched = true; break;
            default: IsCompleted = true; break;
        }
    }

    /// <summary>
    /// Holds every value that MarkLevelStart captures, ResetToLevelStart applies and Exchange
    /// carries, as one immutable copy.
    /// </summary>
    private readonly record struct Start(
        int PressStamp,
        bool Humming,
        int UseStamp,
        int CompleteStamp,
        Vector3d WireOrigin,
        Vector3d Offset,
        bool Pressed,
        bool LastPressed,
        bool InUse,
        bool LastInUse,
        bool IsOn,
        bool IsElectrified,
        bool IsCompleted,
        bool CompletedThisTick,
        bool IsSearched,
        bool IsPicked,
        bool IsLocked,
        bool IsDestroyed,
        bool? MirroredOn,
        bool? MirroredElectrified,
        float PlacedFacing,
        bool LastOn,
        bool LastDestroyed,
        int ModelSlot,
        Vector3d? PlacedPosition,
        Matrix3f PlacedOrientation);
}
