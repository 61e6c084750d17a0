using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;
using FentaTec.Formats.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// The native IGI 2 activatable families an authored world interaction maps onto, so the activation search carries
/// the doors, switches, terminals, cabinets, fences and wires.
/// </summary>
public abstract class Igi2HostInteraction : IIgi2Activatable
{
    /// <summary>The activation range the point-based families share.</summary>
    public const float FindRadius = 8192;

    /// <summary>The native IGI 2 activation animation for the generic terminals.</summary>
    public const string CodePadAnimation = "tba_hack_code_pad", PlantAnimation = "pick_lock";

    /// <summary>Wraps an authored interaction in its native family.</summary>
    /// <param name="interaction">The authored data the family reads.</param>
    /// <param name="activated">Invoked with the task id once an activation completes.</param>
    private protected Igi2HostInteraction(WorldInteraction interaction, Action<int> activated)
    {
        // The authored data is required; the completion callback may be null, and every report
        // skips the call when it is.
        Interaction = interaction ?? throw new ArgumentNullException(nameof(interaction));
        Activated = activated;
    }

    /// <summary>The native IGI 2 family of this activatable for searching.</summary>
    public abstract Igi2ActivateKind Kind { get; }

    /// <summary>Gets the interaction.</summary>
    public WorldInteraction Interaction { get; }

    /// <summary>Invoked with the task id once an activation completes.</summary>
    protected Action<int> Activated { get; }

    /// <summary>Positions this activatable in the world.</summary>
    public virtual Vector3d Centre => Interaction.Anchor;

    /// <summary>The find range of this activatable.</summary>
    public virtual float Radius => FindRadius;

    /// <summary>Builds the native family a placement maps to; null where the placement has no family.</summary>
    public static Igi2HostInteraction? For(WorldInteraction interaction, Action<int> activated)
    {
        ArgumentNullException.ThrowIfNull(interaction);
        // A door without door data, a wire whose transform cannot be built, and any other type
        // give null, so the caller must skip them.
        return interaction.Type switch
        {
            InteractionActivateType.Door when interaction.Door is not null => new HostDoor(interaction, activated),
            InteractionActivateType.Switch => new HostSwitch(interaction, activated),
            InteractionActivateType.Terminal => new HostWork(interaction, activated, Igi2ActivateKind.Terminal, string.Empty),
            InteractionActivateType.Generic => new HostWork(interaction, activated, Igi2ActivateKind.GenericTba, CodePadAnimation),
            InteractionActivateType.PlaceExplosive => new HostWork(interaction, activated, Igi2ActivateKind.GenericTba, PlantAnimation),
            InteractionActivateType.Cabinet => new HostCabinet(interaction, activated),
            InteractionActivateType.Fence => new HostFence(interaction, activated),
            InteractionActivateType.Wire when WireTransform.TryCreate(interaction.Anchor, interaction.End, null, out var cable) => new HostWire(interaction, activated, cable),
            _ => null,
        };
    }

    /// <summary>The point test over this placement's candidate; a door is also tested at its placement anchor.</summary>
    public void EvaluateActivate(Igi2EvaluateActivate context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var view = context.ViewPosition;
        // Nothing is offered while the placement is out of the world, unavailable or not offered
        // from this view.
        if (!Interaction.IsInWorld || !Interaction.IsAvailable || !Interaction.CanOfferFrom(view)) return;
        context.Resolve(Interaction.CandidatePoint(view), this);
        // A door is offered twice, at its candidate point and at its anchor, so it can be found
        // from either.
        if (Interaction.Type == InteractionActivateType.Door) context.Resolve(Interaction.Anchor, this);
    }

    /// <summary>This activatable's frame as the native orientation rows.</summary>
    private protected IReadOnlyList<float> Rows()
    {
        var rows = Interaction.Orientation;
        // The orientation matrix is laid out row by row: M11, M12, M13, then M21 and M31 rows,
        // nine floats in all.
        return [rows.M11, rows.M12, rows.M13, rows.M21, rows.M22, rows.M23, rows.M31, rows.M32, rows.M33];
    }

    /// <summary>The native work activatable: it runs its animation and sound for the authored duration, then
    /// completes. A plant places its task at the anchor when it finishes.</summary>
    private sealed class HostWork(WorldInteraction interaction, Action<int> activated,
        Igi2ActivateKind kind, string animation) : Igi2HostInteraction(interaction, activated), IIgi2TimedAction, IIgi2WorkedActivatable
    {
        /// <inheritdoc />
        public override Igi2ActivateKind Kind { get; } = kind;

        /// <inheritdoc />
        public string ActivateAnimation => animation;

        /// <inheritdoc />
        public float ActivateTime => Interaction.DurationTicks / 30f;

        /// <inheritdoc />
        public string ActivateSound => Kind == Igi2ActivateKind.Terminal ? "tba_hackcomp" : "tba_codepad";

        /// <inheritdoc />
        public Vector3d MagicVertex => Interaction.Anchor;

        /// <inheritdoc />
        public IReadOnlyList<float> CurrentOrientation => Rows();

        /// <inheritdoc />
        public void Activate(int activateTime) => Interaction.Use();

        /// <inheritdoc />
        public void Finish()
        {
            // A plant places its task at the anchor, facing the placement, when the activation finishes.
            if (Interaction.Type == InteractionActivateType.PlaceExplosive)
                Interaction.PlaceTask(Interaction.Anchor, Interaction.Facing);
            // The use is completed before the task id is reported, so the listener sees the
            // finished state.
            Interaction.CompleteUse();
            Activated?.Invoke(Interaction.Task.Id);
        }
    }

    /// <summary>The native Cabinet activatable: holding the search vertex reads the search.</summary>
    private sealed class HostCabinet(WorldInteraction interaction, Action<int> activated) : Igi2HostInteraction(interaction, activated), IIgi2Cabinet
    {
        /// <inheritdoc />
        public override Igi2ActivateKind Kind => Igi2ActivateKind.Cabinet;

        /// <inheritdoc />
        public IReadOnlyList<float> Frame => Rows();

        /// <inheritdoc />
        public Vector3d SearchVertex => Interaction.Anchor;

        /// <inheritdoc />
        public float SearchTime => Interaction.DurationTicks / 30f;

        /// <inheritdoc />
        public void Activate(int activateTime) => Interaction.Use();

        /// <inheritdoc />
        public void OpenDrawer() { }

        /// <inheritdoc />
        public void CloseDrawer() { }

        /// <inheritdoc />
        public void SnapDrawerClosed() { }

        /// <inheritdoc />
        public void Searched()
        {
            // The use is completed before the task id is reported, as in the timed work.
            Interaction.CompleteUse();
            Activated?.Invoke(Interaction.Task.Id);
        }
    }

    /// <summary>The native Fence activatable: only the zero read activates the climb.</summary>
    private sealed class HostFence(WorldInteraction interaction, Action<int> activated) : Igi2HostInteraction(interaction, activated), IIgi2Fence
    {
        /// <inheritdoc />
        public override Igi2ActivateKind Kind => Igi2ActivateKind.Fence;

        /// <summary>The centre of the fence's authored bounds, or the anchor without bounds.</summary>
        public override Vector3d Centre => Interaction.HasLocalBounds
            ? Interaction.Anchor + Interaction.Orientation.Transposed().Transform((Interaction.LocalBoundsMinimum + Interaction.LocalBoundsMaximum) / 2)
            : Interaction.Anchor;

        /// <summary>The find range widened by half the fence's authored bounds.</summary>
        public override float Radius => Interaction.HasLocalBounds
            ? (float)(Interaction.LocalBoundsMaximum - Interaction.LocalBoundsMinimum).Length / 2 + FindRadius : FindRadius;

        /// <inheritdoc />
        public IReadOnlyList<float> Frame => Rows();

        /// <inheritdoc />
        public Vector3d Position => Interaction.TaskPosition;

        /// <inheritdoc />
        public void Activate(int activateTime)
        {
            // Only a zero activation time climbs; any other read returns before the use is
            // started, so nothing is reported for it.
            if (activateTime != 0) return;
            Interaction.Use();
            Activated?.Invoke(Interaction.Task.Id);
        }
    }

    /// <summary>The native Wire activatable: one strand between the placement anchor and its end.</summary>
    private sealed class HostWire(WorldInteraction interaction, Action<int> activated, WireTransform cable) : Igi2HostInteraction(interaction, activated), IIgi2Wire
    {
        private readonly float[] _frame = [cable.Orientation.M11, cable.Orientation.M12, cable.Orientation.M13,
            cable.Orientation.M21, cable.Orientation.M22, cable.Orientation.M23,
            cable.Orientation.M31, cable.Orientation.M32, cable.Orientation.M33];
        /// <summary>
        /// Half the strand length; the two magic vertices sit at minus and plus this along local Y,
        /// so an anchor 1000 units from the end puts them at -500 and 500.
        /// </summary>
        private readonly double _half = (interaction.End - interaction.Anchor).Length / 2;

        /// <inheritdoc />
        public override Igi2ActivateKind Kind => Igi2ActivateKind.Wire;

        /// <inheritdoc />
        public IReadOnlyList<float> Frame => _frame;

        /// <summary>True when the strand's pitch lies past the sliding threshold.</summary>
        public bool IsSliding => Math.Abs(Igi2Pose.Angles(_frame).Y) > 0.034906585f;

        /// <summary>
        /// The local frame is centred here, halfway between the anchor and the end.
        /// </summary>
        private Vector3d Midpoint => (Interaction.Anchor + Interaction.End) * 0.5;

        /// <inheritdoc />
        public Vector3f LocalMagicVertex(int index) => new(0, index == 0 ? (float)-_half : (float)_half, 0);

        private const double PutTolerance = 64;
        private Vector3d? _put;
        private (double X, double Y, double Z) _putLocal;

        /// <inheritdoc />
        public (double X, double Y, double Z) Local(Vector3d point)
        {
            // A point near the last world position put returns the local coordinates it was put from.
            if (_put is { } previous && (point - previous).Length <= PutTolerance) return _putLocal;
            var rows = _frame;
            var c = Midpoint;
            // Each coordinate is narrowed to single precision before subtracting and multiplying,
            // so the local read is computed in float, not double.
            var dx = (X87Single)point.X - (X87Single)c.X;
            var dy = (X87Single)point.Y - (X87Single)c.Y;
            var dz = (X87Single)point.Z - (X87Single)c.Z;
            // The frame's columns, taken as rows 0/3/6, 1/4/7 and 2/5/8, give the inverse of the
            // rotation World applies, with the offset taken from the strand's midpoint.
            return (((X87Single)rows[6] * dz + (X87Single)rows[3] * dy + (X87Single)rows[0] * dx).Value,
                ((X87Single)rows[7] * dz + (X87Single)rows[4] * dy + (X87Single)rows[1] * dx).Value,
                ((X87Single)rows[8] * dz + (X87Single)rows[5] * dy + (X87Single)rows[2] * dx).Value);
        }

        /// <inheritdoc />
        public Vector3d World(Vector3d local)
        {
            // The frame composed onto the strand's midpoint; the result is kept for the next local read.
            var rows = _frame;
            var c = Midpoint;
            var world = new Vector3d(
                ((X87Single)rows[2] * (X87Single)local.Z +
                 (X87Single)rows[0] * (X87Single)local.X +
                 (X87Single)rows[1] * (X87Single)local.Y +
                 (X87Single)c.X).Value,
                ((X87Single)rows[5] * (X87Single)local.Z +
                 (X87Single)rows[3] * (X87Single)local.X +
                 (X87Single)rows[4] * (X87Single)local.Y +
                 (X87Single)c.Y).Value,
                ((X87Single)rows[8] * (X87Single)local.Z +
                 (X87Single)rows[6] * (X87Single)local.X +
                 (X87Single)rows[7] * (X87Single)local.Y +
                 (X87Single)c.Z).Value);
            // Remembers this result for the tolerance check in Local; only World updates it.
            _put = world;
            _putLocal = (local.X, local.Y, local.Z);
            return world;
        }

        /// <inheritdoc />
        public void Activate(int activateTime)
        {
            // Every read starts the use, but only the zero read reports the task; Release cancels
            // the use.
            Interaction.Use();
            if (activateTime == 0) Activated?.Invoke(Interaction.Task.Id);
        }

        /// <inheritdoc />
        public void Release() => Interaction.CancelUse();
    }

    /// <summary>The native Switch activatable: a press uses the switch, then reports the activation.</summary>
    private sealed class HostSwitch(WorldInteraction interaction, Action<int> activated) : Igi2HostInteraction(interaction, activated), IIgi2Pressable
    {
        /// <inheritdoc />
        public override Igi2ActivateKind Kind => Igi2ActivateKind.Switch;

        /// <inheritdoc />
        public void Press(int clientId)
        {
            Interaction.Press();
            Activated?.Invoke(Interaction.Task.Id);
        }
    }

    /// <summary>The native Door activatable: a locked door is picked first, and the pick's own activation does not toggle it.</summary>
    private sealed class HostDoor(WorldInteraction interaction, Action<int> activated) : Igi2HostInteraction(interaction, activated), IIgi2Door
    {
        private bool _pickedNow;

        /// <inheritdoc />
        public override Igi2ActivateKind Kind => Igi2ActivateKind.Door;

        /// <inheritdoc />
        public bool IsLocked => Interaction.IsLocked;

        /// <inheritdoc />
        public bool IsPickable => Interaction.IsPickable && Interaction.IsLocked;

        /// <summary>Setting true on a door not yet picked completes the use; setting false changes nothing.</summary>
        public bool IsPicked
        {
            get => Interaction.IsPicked;
            set
            {
                // A false set or a door already picked returns here, so a repeated pick never
                // completes the use twice or arms the skip below.
                if (!value || Interaction.IsPicked) return;
                Interaction.CompleteUse();
                // Arms a one-shot skip, so the toggle that follows the pick reports the task
                // without opening the door.
                _pickedNow = true;
            }
        }

        /// <inheritdoc />
        public int Status => Interaction.Door?.UseState ?? 1;

        /// <inheritdoc />
        public float PickLockTime => Interaction.DurationTicks / 30f;

        /// <inheritdoc />
        public string ActivateSound => "";

        /// <inheritdoc />
        public Vector3d MagicVertex => Interaction.Anchor;

        /// <inheritdoc />
        public IReadOnlyList<float> CurrentOrientation => Rows();

        /// <inheritdoc />
        public void ToggleOpen(Vector3d from)
        {
            // The toggle right after a pick only clears the skip; the door keeps its state, but
            // the task is still reported below.
            if (_pickedNow) _pickedNow = false;
            else Interaction.Door?.Toggle();
            Activated?.Invoke(Interaction.Task.Id);
        }
    }
}
