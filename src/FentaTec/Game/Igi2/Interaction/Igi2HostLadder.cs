using FentaTec.Core.Numerics;
using FentaTec.Game.Igi2.World;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi2.Interaction;

/// <summary>
/// The native IGI 2 ladder activatable over an authored ladder placement.
/// </summary>
/// <param name="ladder">The authored ladder this activatable stands for.</param>
public sealed class Igi2HostLadder(LadderPlacement ladder) : IIgi2Ladder
{
    /// <summary>Gets the ladder.</summary>
    public LadderPlacement Ladder { get; } = ladder ?? throw new ArgumentNullException(nameof(ladder));

    /// <inheritdoc />
    public int Steps => (int)(Math.Abs(Ladder.Top.Z - Ladder.Bottom.Z) * 0.0008138020833333334);

    /// <summary>
    /// The ladder frame is copied once at construction; changes to the placement's orientation
    /// afterwards are not seen here.
    /// </summary>
    private readonly float[] _frame = [ladder.Orientation.M11, ladder.Orientation.M12, ladder.Orientation.M13,
        ladder.Orientation.M21, ladder.Orientation.M22, ladder.Orientation.M23,
        ladder.Orientation.M31, ladder.Orientation.M32, ladder.Orientation.M33];

    /// <inheritdoc />
    public IReadOnlyList<float> Frame => _frame;

    /// <inheritdoc />
    public Vector3d AttachPosition => Ladder.Origin;

    /// <inheritdoc />
    public IReadOnlyList<float>? AttachOrientation => _frame;

    /// <inheritdoc />
    public Vector3d Centre => (Ladder.Bottom + Ladder.ActivationTop) / 2;

    /// <inheritdoc />
    public float Radius => (float)((Ladder.ActivationTop - Ladder.Bottom).Length / 2 + 8192); // The native find projection range.

    /// <inheritdoc />
    public Igi2ActivateKind Kind => Igi2ActivateKind.Ladder;

    /// <inheritdoc />
    public bool KeepsFooting => false;

    /// <inheritdoc />
    public Vector3d MagicVertex(int index) => index switch { 1 => Ladder.ActivationTop, 3 => Ladder.Top, _ => Ladder.Bottom };

    /// <summary>The bottom read and the top read: the bottom is taken when the camera stands in front of the ladder,
    /// facing it, between the origin and the top vertex; the top is taken behind the top vertex once it resolves.</summary>
    public void EvaluateActivate(Igi2EvaluateActivate context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var frame = _frame;
        var origin = Ladder.Origin;
        var view = context.ViewPosition;
        var dx = view.X - origin.X;
        var dy = view.Y - origin.Y;
        var dz = view.Z - origin.Z;
        var along = frame[6] * dz + frame[3] * dy + frame[0] * dx;
        var across = frame[4] * dy + frame[7] * dz + frame[1] * dx;
        // Across the ladder the view must lie under 6144 units on the positive side or under 3072
        // on the negative side; the 8192 tests never narrow this.
        var side = across >= 0 ? across < 6144 && across < 8192 : across > -3072 && -across < 8192;
        var top = MagicVertex(1);
        // Along the ladder the view must lie within 2867.2 units of the origin either way.
        if (side && along > -2867.2 && along < 2867.2)
        {
            var view3 = context.ViewOrientation;
            // The view's forward axis is flipped on the negative side, so either side is compared
            // facing the ladder.
            var sign = across < 0 ? -1F : 1F;
            var forward = new Vector3f(view3[1] * sign, view3[4] * sign, view3[7] * sign);
            var track = new Vector3f(-frame[1], -frame[4], -frame[7]);
            // The view must face the ladder within a quarter turn and stand above the origin and
            // below the activation top.
            if (Igi2Pose.Angle(forward, track) < 0.7853982f && view.Z < top.Z && view.Z > origin.Z)
            {
                context.Take(this);
                // A bottom take clears the top flag; a later top take in the same pass sets it
                // again.
                if (context.Activator is IIgi2LadderClimber f) f.IsLadderActivateTop = false;
            }
        }

        // The top read needs the view on the negative side of the plane through the activation top
        // and the ladder's second frame column, and the top to resolve.
        if (frame[4] * (view.Y - top.Y) + frame[7] * (view.Z - top.Z) + frame[1] * (view.X - top.X) < 0
            && context.Resolve(top, this))
        {
            context.Take(this);
            if (context.Activator is IIgi2LadderClimber g) g.IsLadderActivateTop = true;
        }
    }
}
