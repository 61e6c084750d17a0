namespace GarnoVik.Game.World;

using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Dialogue;
using GarnoVik.Engine.Tasks;
using GarnoVik.Game.Ai;
using GarnoVik.Scripting.Formats;

/// <summary>One activatable world object declared by an entity script, with its
/// <see cref="InUse"/> and <see cref="Pressed"/> script flags.</summary>
public sealed class WorldInteraction
{
    public const int FenceTraversalTicks = 180;

    /// <summary>The relative vertical offset the player drops toward a wire body.</summary>
    public const double ZiplineDrop = 3686.4;

    public const double WireDragDrop = 2150.4;

    public ScriptFlag InUse { get; } = new(false);
    public ScriptFlag Pressed { get; } = new(false);
    public bool IsOn { get; set; } = true;

    /// <summary>Ticks of the last press, use and completion; each lapses two ticks later.</summary>
    private int _pressStamp, _useStamp, _completeStamp;

    /// <summary>The model sub-part the switch's state currently shows.</summary>
    public int ModelSlot { get; private set; }

    /// <summary>The occupant token this interaction mounts its stationary gun with.</summary>
    private readonly object _userOccupant = new();

    /// <summary>The gun this interaction mans, if the entity authors one.</summary>
    public AiStationaryGun? StationaryGun { get; }

    /// <summary>Whether the mounted gun is this interaction's own player.</summary>
    public bool IsPlayerUsingStationaryGun =>
        StationaryGun is { } gun && InUse.Value && gun.IsOccupiedBy(_userOccupant);

    /// <summary>The electric condition sampled when the area is ticked.</summary>
    private Func<bool?>? _electricCondition;

    /// <summary>Whether the fence is electrified.</summary>
    public bool IsElectrified { get; private set; }

    /// <summary>Minimum corner of the local bounding box.</summary>
    public Vector3d LocalBoundsMinimum { get; }

    /// <summary>Maximum corner of the local bounding box.</summary>
    public Vector3d LocalBoundsMaximum { get; }

    /// <summary>Whether the node authored a real, non-zero bounding rectangle.</summary>
    public bool HasLocalBounds { get; }

    /// <summary>Task serial that also spawns this part's scenery, when it was script-placed.</summary>
    public int PlacedTaskId { get; }

    /// <summary>Set by <see cref="PlaceTask"/>.</summary>
    public Vector3d? PlacedPosition { get; private set; }

    /// <summary>Orientation for a placed interaction, otherwise identity.</summary>
    public Matrix3f PlacedOrientation { get; private set; } = Matrix3f.Identity;

    public bool IsInWorld => ConditionalContainerGate.IsTaskActive(Task);

    internal Func<int> Clock { get; set; } = () => 0;

    public DeclaredTask Task { get; }
    public InteractionActivateType Type { get; }

    private readonly Vector3d _authoredAnchor, _authoredEnd;
    private Func<Vector3d>? _dynamicOffset;
    private Func<float, Vector3d>? _presentedOffset;
    private Vector3d _offset;
    public Vector3d Anchor => _authoredAnchor + _offset;
    public Vector3d End => _authoredEnd + _offset;
    public Matrix3f Orientation { get; }
    public float Facing { get; }
    public int DurationTicks { get; }
    public string ActionSprite { get; }
    public int ActivateAnimation { get; }
    public DoorState? Door => _placedDoor?.State;

    /// <summary>Whether a locked door may be picked.</summary>
    public bool IsPickable { get; }

    private readonly PlacedDoor? _placedDoor;
    private readonly Vector3d _authoredMarker;
    private readonly Vector3d _markerLocal;

    internal WorldInteraction(
        DeclaredTask task, InteractionActivateType type, Vector3d anchor, Vector3d end,
        Matrix3f orientation, float facing, int durationTicks, string actionSprite,
        PlacedDoor? door, bool isPickable, AiStationaryGun? stationaryGun, Vector3d localBoundsMinimum,
        Vector3d localBoundsMaximum, bool hasLocalBounds,
        Vector3d markerPoint, Vector3d markerLocal, int placedTaskId = -1, int activateAnimation = -1)
    {
        Task = task; Type = type; _placedDoor = door;
        if (door is not null) door.Conditions = RunDoorConditions;
        _authoredMarker = markerPoint;
        _markerLocal = markerLocal;
        _authoredAnchor = anchor; _authoredEnd = end; Orientation = orientation;
        Facing = facing; DurationTicks = durationTicks; ActionSprite = actionSprite;
        IsPickable = isPickable; StationaryGun = stationaryGun;
        LocalBoundsMinimum = localBoundsMinimum; LocalBoundsMaximum = localBoundsMaximum;
        HasLocalBounds = hasLocalBounds;
        PlacedTaskId = placedTaskId; ActivateAnimation = activateAnimation;
    }

    /// <summary>Whether the door is locked.</summary>
    public bool IsLocked { get; private set; }

    /// <summary>The switch state at the previous tick.</summary>
    internal bool LastOn { get; set; } = true;

    /// <summary>Whether the object has been completed.</summary>
    public bool IsCompleted { get; private set; }

    internal void CompleteForTesting() => IsCompleted = true;

    /// <summary>Whether the interaction can currently be used.</summary>
    public bool IsAvailable => Type switch
    {
        InteractionActivateType.Fence => !IsElectrified,
        InteractionActivateType.Door => !IsLocked || IsPickable,
        InteractionActivateType.Switch => !IsDestroyed,
        InteractionActivateType.Terminal or InteractionActivateType.StationaryGun
            or InteractionActivateType.PlaceExplosive => IsOn,
        _ => true,
    };

    /// <summary>A weapon hit destroys a destructable switch once.</summary>
    public bool WeaponHit()
    {
        if (Type != InteractionActivateType.Switch || !IsDestructable || IsDestroyed) return false;
        IsDestroyed = true;
        return true;
    }

    /// <summary>Samples the conditions and advances the flags once a tick.</summary>
    internal void Run(int now)
    {
        _offset = _dynamicOffset?.Invoke() ?? default;
        switch (Type)
        {
            case InteractionActivateType.Switch:
                if (_onCondition?.Invoke() is { } b) IsOn = b;
                // The press pulse stays up until more than two ticks after Press stamped it; a
                // press at tick 10 ends on the first Run with now 13.
                if (now > _pressStamp + 2) Pressed.EndPulse();
                // The model slot and click sound change only on an edge of on, pressed or
                // destroyed, so a steady state plays nothing repeatedly.
                if (IsOn != LastOn || Pressed.Value != Pressed.Last || IsDestroyed != LastDestroyed)
                {
                    // Slot 4 is destroyed and overrides the rest; otherwise on gives 0 or 1 and
                    // off gives 2 or 3, the odd slot meaning pressed.
                    ModelSlot = IsDestroyed ? 4 : (IsOn
                        ? (Pressed.Value ? 1 : 0)
                        : (Pressed.Value ? 3 : 2));
                    // The click plays only when the switch settles into on and unpressed, not on
                    // every change.
                    if (ModelSlot == 0)
                        Sound(InteractionSound.Played, SwitchSound, TaskPosition + _offset);
                }
                // Last values are taken after the comparison so the next tick compares against
                // this tick's state.
                LastOn = IsOn; LastDestroyed = IsDestroyed;
                break;
            case InteractionActivateType.Terminal:
            case InteractionActivateType.StationaryGun:
            case InteractionActivateType.PlaceExplosive:
                if (_onCondition?.Invoke() is { } on) IsOn = on;
                ClearUse(now);
                // CompletedThisTick lasts more than a single tick: it clears only once now exceeds
                // the completion stamp by more than 2.
                if (now > _completeStamp + 2) CompletedThisTick = false;
                break;
            case InteractionActivateType.Cabinet:
                ClearUse(now);
                break;
            case InteractionActivateType.Fence:
                // A null condition or a null result both count as not electrified.
                IsElectrified = _electricCondition?.Invoke() is true;
                RunFenceHum();
                InUse.CommitTick();
                break;
            default:
                InUse.CommitTick();
                break;
        }
    }

    /// <summary>Whether the fence's looping hum is playing.</summary>
    private bool _humming;

    public const string SwitchSound = "switch", FenceSound = "elfence_loop";

    private Action<InteractionSoundEvent>? _sounds;
    internal Action<InteractionSoundEvent>? Sounds
    {
        get => _sounds;
        set => _sounds = value;
    }

    private void RunFenceHum()
    {
        // The hum starts and stops only on transitions, tracked by _humming, so each start is
        // matched by one AreaStopped.
        if (_humming && !IsElectrified)
        {
            _humming = false;
            Sound(InteractionSound.AreaStopped, string.Empty, default);
        }
        else if (!_humming && IsElectrified && FenceSpan is var span && span.HasValue)
        {
            _humming = true;
            // The emitter sits at the span's midpoint, 8192 units up the local Z axis; for a span
            // of 0 to 16384 that is x 8192.
            double center = ((double)span.Value.From + span.Value.To) / 2d;
            Vector3f local = Orientation.Transposed().Transform(new((float)center, 0f, 8192f));
            _sounds?.Invoke(new(Task, InteractionSound.AreaStarted, FenceSound,
                TaskPosition + new Vector3d(local.X, local.Y, local.Z), Orientation,
                new(((double)span.Value.To - span.Value.From) / 8192d + 1.5, 1.75, 2)));
        }
    }

    private void Sound(InteractionSound what, string sound, Vector3d at) =>
        _sounds?.Invoke(new(
            Task, what, sound, at, Matrix3f.Identity, default));

    /// <summary>Raises InUse and stamps the tick it was raised.</summary>
    public void Use() { InUse.Value = true; _useStamp = Clock(); }
    public bool CompletedThisTick { get; private set; }

    /// <summary>Raises the pressed pulse, stamps its tick and runs the press handler.</summary>
    public void Press() { Pressed.Shift(true); _pressStamp = Clock(); _onPress?.Invoke(); }

    /// <summary>Finishes a use: releases the gun, stamps completion and applies the
    /// result for the interaction's type.</summary>
    public void CompleteUse()
    {
        // A completed Generic interaction ignores further completions; other types may complete
        // again.
        if (Type == InteractionActivateType.Generic && IsCompleted) return;
        StationaryGun?.Dismount(_userOccupant);
        // Decaying types keep InUse raised here and let ClearUse drop it two ticks after the last
        // Use, so holding use must keep calling Use.
        if (!UseDecays) InUse.Value = false;
        CompletedThisTick = true;
        _completeStamp = Clock();
        switch (Type)
        {
            case InteractionActivateType.Door:
                // A door completion marks it picked, which the lock rule below reads, and toggles
                // open or closed.
                IsPicked = true; Door?.Toggle();
                break;
            case InteractionActivateType.Cabinet: IsSearched = true; break;
            default: IsCompleted = true; break;
        }
    }

    private bool UseDecays => Type is InteractionActivateType.Terminal or InteractionActivateType.Cabinet
        or InteractionActivateType.StationaryGun or InteractionActivateType.PlaceExplosive;

    public bool BeginUse()
    {
        // The gun must accept this occupant first; if it is already taken, use never begins and
        // InUse stays as it was.
        if (StationaryGun is not null && !StationaryGun.TryMount(_userOccupant)) return false;
        Use();
        return true;
    }

    public void CancelUse()
    {
        StationaryGun?.Dismount(_userOccupant);
        if (!UseDecays) InUse.Value = false;
    }

    /// <summary>Whether the object has been searched.</summary>
    public bool IsSearched { get; internal set; }

    /// <summary>Whether the object has been picked.</summary>
    public bool IsPicked { get; private set; }

    /// <summary>Whether the attached armed explosive has irreversibly detonated.</summary>
    public bool IsDestroyed { get; internal set; }

    /// <summary>The destroyed state at the previous tick.</summary>
    internal bool LastDestroyed { get; set; }

    /// <summary>Authored breakability; only a destructable switch can be destroyed by a hit.</summary>
    public bool IsDestructable { get; init; }

    /// <summary>The task's own origin, where its sounds play.</summary>
    public Vector3d TaskPosition { get; init; }

    /// <summary>The fence's local span along its X axis.</summary>
    public (float From, float To)? FenceSpan { get; init; }

    public bool IsExplodable { get; init; }

    private void ClearUse(int now)
    {
        if (now > _useStamp + 2) InUse.Value = false;
        InUse.CommitTick();
    }

    /// <summary>Applies the door's open, close and lock conditions.</summary>
    private void RunDoorConditions()
    {
        // Door open and close run before the lock is recomputed; the lock starts from the current
        // locked bit so it can hold across ticks.
        _placedDoor!.State.RunConditions(_openCondition, _closeCondition);
        byte bits = (byte)(IsLocked ? 1 : 0);
        DoorExpressions.Lock(ref bits, IsPicked, _lockedCondition);
        IsLocked = bits != 0;
    }

    internal void SetConditions(
        Func<bool?>? on, Func<double>? locked,
        Func<bool>? open = null, Func<bool>? close = null,
        Func<bool?>? electric = null)
    {
        _onCondition = on;
        _lockedCondition = locked;
        _openCondition = open;
        _closeCondition = close;
        _electricCondition = electric;
        // Conditions are sampled once at bind time so state is valid before the first Run; a null
        // or null-returning on condition defaults to on.
        IsOn = on?.Invoke() ?? true;
        IsElectrified = electric?.Invoke() is true;
        // The locked expression yields a double that is truncated to a long and then to its low
        // byte; only a non-zero byte counts as locked.
        IsLocked = locked is not null && (byte)(long)locked() != 0;
    }

    /// <summary>Binds script-owned kinematics before interaction conditions are applied.</summary>
    internal void SetDynamicOffset(Func<Vector3d>? offset) => _dynamicOffset = offset;

    /// <summary>Binds the script kinematics sampled by frame for presentation.</summary>
    internal void SetPresentedOffset(Func<float, Vector3d>? offset) => _presentedOffset = offset;

    /// <summary>Runs on each press.</summary>
    private Action? _onPress;
    internal void SetPressHandler(Action? handler) => _onPress = handler;
    private Func<bool?>? _onCondition;
    private Func<double>? _lockedCondition;
    private Func<bool>? _openCondition, _closeCondition;

    /// <summary>The point of the interaction nearest the given position.</summary>
    public Vector3d CandidatePoint(Vector3d from)
    {
        if (Type == InteractionActivateType.Door)
        {
            // The door test drops the local Y component, projecting the position onto the door's
            // local X–Z plane through the anchor.
            Vector3d door = Orientation.Transform(from - Anchor);
            Vector3d local = Orientation.Transposed().Transform(new(door.X, 0, door.Z));
            return Anchor + local;
        }
        if (Type == InteractionActivateType.Fence && HasLocalBounds)
        {
            // A bounded fence offers the point of its local box nearest the position, clamped axis
            // by axis.
            Vector3d local = Orientation.Transform(from - Anchor);
            Vector3d clamped = new(
                Math.Clamp(local.X, LocalBoundsMinimum.X, LocalBoundsMaximum.X),
                Math.Clamp(local.Y, LocalBoundsMinimum.Y, LocalBoundsMaximum.Y),
                Math.Clamp(local.Z, LocalBoundsMinimum.Z, LocalBoundsMaximum.Z));
            return Anchor + Orientation.Transposed().Transform(clamped);
        }
        // A wire with both ends equal would divide by zero below, so it falls back to the anchor
        // like non-wire types.
        if (Type != InteractionActivateType.Wire || End == Anchor) return Anchor;
        var direction = End - Anchor;
        // t is the projection fraction along the wire, clamped so the point stays between the
        // ends.
        double t = Vector3d.Dot(from - Anchor, direction) / direction.LengthSquared;
        return Vector3d.Lerp(Anchor, End, Math.Clamp(t, 0, 1));
    }

    /// <summary>The point on the wire nearest the given position, kept 3072 units from
    /// either end.</summary>
    public Vector3d WireMountPoint(Vector3d from)
    {
        var line = End - Anchor;
        if (Type != InteractionActivateType.Wire || line.LengthSquared == 0) return Anchor;
        const double Reach = 3072.0;
        // The band keeps the mount 3072 units from each end but never past 0.49, so a short wire
        // still has a valid range; a 4096-long wire gets 0.49 and mounts near its middle.
        double band = Math.Min(0.49, Reach / line.Length);
        double t = Vector3d.Dot(from - Anchor, line) / line.LengthSquared;
        return Vector3d.Lerp(Anchor, End, Math.Clamp(t, band, 1 - band));
    }

    /// <summary>The wire's camera/player hang point: the mount point lowered by the
    /// drop along the cable's own up.</summary>
    public Vector3d WireBodyPoint(Vector3d from, double drop = ZiplineDrop)
    {
        var line = End - Anchor;
        if (Type != InteractionActivateType.Wire || line.LengthSquared == 0) return Anchor;
        // CableUp gives the cable's up, so subtracting it scaled by drop lowers the hang point
        // below the mount.
        Vector3d down = WireTransform.CableUp(line.Normalized());
        return WireMountPoint(from) - down * drop;
    }

    /// <summary>Where a body stands to use the interaction, and its facing.</summary>
    public (Vector3d Origin, float Facing) BodyPose(Vector3d from) => Type switch
    {
        InteractionActivateType.Door =>
            Orientation.Transform(from - Anchor).Y >= 0
                ? Pose(new(-409.6, 2949.12, 0), Facing + float.Pi)
                : Pose(new(-409.6, -2949.12, 0), Facing),
        InteractionActivateType.Cabinet => Pose(new(778.24, 2457.6, 0), Facing + float.Pi),
        InteractionActivateType.Terminal => Pose(new(0, 2764.8, 0), Facing + float.Pi),
        InteractionActivateType.StationaryGun => StationaryGunPose(from),
        InteractionActivateType.Generic => Pose(new(0, 3481.6, 0), Facing + float.Pi),
        InteractionActivateType.PlaceExplosive => UntracedPlantPose(from),
        InteractionActivateType.Fence => FenceMountPose(from),
        _ => (from, Facing),
    };

    private (Vector3d Origin, float Facing) FenceMountPose(Vector3d from)
    {
        Vector3d local = Orientation.Transform(from - Anchor);
        // Standing side follows local Y; the pose is held 2457.6 units off the fence, 3891.2 up,
        // and X is clamped to the bounds when present.
        bool side = local.Y >= 0;
        local = new(ClampFenceX(local.X), side ? 2457.6 : -2457.6, 3891.2);
        return (Anchor + Orientation.Transposed().Transform(local),
            side ? Facing + float.Pi : Facing);
    }

    /// <summary>The charge sits 2048 units back from the traced contact along the ray from
    /// the eye; its facing follows the surface normal.</summary>
    public ChargePlantPose PlantPose(Vector3d eye, WorldTraceCast? trace)
    {
        var requested = Anchor;
        var contact = eye;
        var ray = requested - eye;
        // Without a trace hit the contact stays at the eye and the facing follows the
        // eye-to-anchor ray instead of a surface normal.
        var normal = ray;
        if (trace is not null && trace(new(eye, requested, WorldTraceMask.World),
            out var hit))
        {
            contact = hit.Position;
            normal = new(hit.Normal.X, hit.Normal.Y, hit.Normal.Z);
        }
        // A normal with zero X takes the heading +-pi/2 by the sign of its Y (0 when Y is zero too)
        // directly; the facing is the normal's heading rotated a quarter turn.
        float facing = (normal.X == 0 ? Math.Sign(normal.Y) * float.Pi / 2 : (float)Math.Atan2(normal.Y, normal.X)) +
            float.Pi / 2;
        // When the eye and anchor coincide there is no ray direction, so no backing-off is
        // applied.
        Vector3d surface = ray.LengthSquared > 0 ? ray.Normalized() * 2048 : default;
        return new(contact - surface, facing, contact);
    }

    private (Vector3d Origin, float Facing) UntracedPlantPose(Vector3d eye)
    {
        var pose = PlantPose(eye, null);
        return (pose.Position, pose.Facing);
    }

    public void PlaceTask(Vector3d contact, float facing)
    {
        // Only script-placed interactions, with a non-negative placed task id, record a placed
        // pose.
        if (PlacedTaskId < 0) return;
        PlacedPosition = contact;
        PlacedOrientation = WorldScene.ToOrientation(new(float.Pi / 2, 0, facing));
    }

    private (Vector3d Origin, float Facing) Pose(Vector3d localOffset, float facing) =>
        (_authoredAnchor + _offset + Orientation.Transposed().Transform(localOffset), facing);

    /// <summary>The origin presented at the given frame.</summary>
    internal (Vector3d Origin, float Facing) PresentedPose(Vector3d from, float frame)
    {
        var offset = _presentedOffset?.Invoke(frame) ?? _offset;
        return (TaskPosition + offset, Facing);
    }

    private (Vector3d Origin, float Facing) StationaryGunPose(Vector3d from)
    {
        // The gun's own position is preferred over the authored anchor so a turned or moved gun is
        // approached where it now is.
        Vector3d at = (StationaryGun?.Position ?? _authoredAnchor) + _offset;
        bool side = Orientation.Transform(from - at).Y >= 0;
        Vector3d localMount = Orientation.Transposed().Transform(new(0, side ? 2867.2 : -2867.2, 0));
        // Height is kept from the requested position; only X and Y are moved to the mount side.
        return (new(at.X + localMount.X, at.Y + localMount.Y, from.Z),
            side ? Facing + float.Pi : Facing);
    }

    private double ClampFenceX(double x) =>
        HasLocalBounds ? Math.Clamp(x, LocalBoundsMinimum.X, LocalBoundsMaximum.X) : x;

    /// <summary>Whether the interaction may be offered from the given position.</summary>
    public bool CanOfferFrom(Vector3d from)
    {
        if (Type == InteractionActivateType.Door)
        {
            Vector3d local = Orientation.Transform(from - Anchor);
            // The door offer box is asymmetric in local X, reaching 4096 on the negative side but
            // only 1843.2 on the positive.
            return local.X > -4096 && local.X < 1843.2 && local.Z > -4096 && local.Z < 4096;
        }
        if (Type is InteractionActivateType.Wire or InteractionActivateType.Fence) return true;
        if (Type == InteractionActivateType.StationaryGun && StationaryGun is { } gun)
        {
            // An occupied gun is never offered, including to its current user.
            if (gun.IsOccupied) return false;
            Matrix3f direction = gun.TurnedOrientation;
            var toEye = from - Anchor;
            // This is the dot product of the offset with the gun's turned second axis, so only
            // positions on or in front of that side qualify.
            return direction.M12 * toEye.X + direction.M22 * toEye.Y + direction.M32 * toEye.Z >= 0;
        }
        if (Type is InteractionActivateType.Switch or InteractionActivateType.Terminal)
        {
            Matrix3f inverse = Orientation;
            var local = inverse.Transform(from - Anchor);
            // Offered only in front of the local Y axis and within 3072 units sideways; Generic
            // and Cabinet below allow 8192.
            return local.Y > 0 && Math.Abs(local.X) < 3072;
        }
        if (Type == InteractionActivateType.Generic)
        {
            Matrix3f inverse = Orientation;
            var local = inverse.Transform(from - Anchor);
            return local.Y > 0 && Math.Abs(local.X) < 8192;
        }
        if (Type == InteractionActivateType.Cabinet)
        {
            Matrix3f inverse = Orientation;
            var local = inverse.Transform(from - Anchor);
            return local.Y > 0 && Math.Abs(local.X) < 8192;
        }
        var delta = from - Anchor;
        // Types reaching here use the authored facing alone, with forward as (sin, cos) in the
        // horizontal plane.
        var forward = new Vector3d(Math.Sin(Facing), Math.Cos(Facing), 0);
        var lateral = new Vector3d(Math.Cos(Facing), -Math.Sin(Facing), 0);
        double ahead = Vector3d.Dot(delta, forward);
        double beside = Math.Abs(Vector3d.Dot(delta, lateral));
        return Type switch
        {
            InteractionActivateType.StationaryGun => ahead > 0 && beside < 8192,
            InteractionActivateType.PlaceExplosive => ahead > 0,
            _ => true,
        };
    }

    /// <summary>Whether a segment crosses the electrified fence's local box, inflated by
    /// 2252.8 units on every axis.</summary>
    internal bool SegmentTouchesFence(Vector3d from, Vector3d to)
    {
        if (Type != InteractionActivateType.Fence || !IsElectrified || !HasLocalBounds)
            return false;
        // Both ends go into the fence's local frame so the axis-aligned local bounds can be used
        // directly; direction is the local end minus the local start.
        var local = Orientation.Transform(from - Anchor);
        var direction = Orientation.Transform(to - Anchor) - local;
        double enter = 0;
        double exit = 1;
        const double Radius = 2252.8;
        return Slab(local.X, direction.X, LocalBoundsMinimum.X - Radius,
                LocalBoundsMaximum.X + Radius, ref enter, ref exit)
            && Slab(local.Y, direction.Y, LocalBoundsMinimum.Y - Radius,
                LocalBoundsMaximum.Y + Radius, ref enter, ref exit)
            && Slab(local.Z, direction.Z, LocalBoundsMinimum.Z - Radius,
                LocalBoundsMaximum.Z + Radius, ref enter, ref exit);
    }

    /// <summary>
    /// A zero-length segment has a zero direction on every axis, so each Slab falls through to the
    /// inside test and this is a plain point-in-inflated-box check.
    /// </summary>
    internal bool PointTouchesFence(Vector3d point) => SegmentTouchesFence(point, point);

    private static bool Slab(double origin, double direction, double minimum, double maximum,
        ref double enter, ref double exit)
    {
        // A segment parallel to this axis cannot enter or leave the slab, so it touches only if
        // its origin already lies inside; dividing would give infinities instead.
        if (Math.Abs(direction) < double.Epsilon) return origin >= minimum && origin <= maximum;
        // Entry and exit fractions along the segment for this axis; they are swapped below when
        // the direction is negative so a is always the nearer plane.
        double a = (minimum - origin) / direction, b = (maximum - origin) / direction;
        if (a > b) (a, b) = (b, a);
        // Narrows the shared [enter, exit] window started at [0, 1]; once enter passes exit the
        // segment misses the inflated box, and the chained && in the caller stops at the first
        // failing axis.
        enter = Math.Max(enter, a);
        exit = Math.Min(exit, b);
        return enter <= exit;
    }
}
