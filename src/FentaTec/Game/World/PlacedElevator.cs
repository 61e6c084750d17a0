using System.Numerics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;

namespace FentaTec.Game.World;

/// <summary>
/// A placed elevator instance: its task, runtime state, authored orientation, model and sounds,
/// with an optional spline frame that turns it along linear spline segments.
/// </summary>
public sealed record PlacedElevator(
    GameTask Task,
    ElevatorState State,
    Matrix3f AuthoredOrientation,
    string Model,
    string StartSound,
    string StopSound,
    string MoveSound,
    ElevatorSplineFrame? SplineFrame = null)
{
    /// <summary>
    /// The spline frame is applied after the authored orientation and picked by the floor position.
    /// </summary>
    public Matrix3f Orientation => SplineFrame is null
        ? AuthoredOrientation
        : AuthoredOrientation * SplineFrame.At(State.FloorPosition);

    public bool IsSounding { get; set; }

    // Stored world units scaled down by 4096 for drawing.
    public Vector3d DrawPosition => State.Position / 4096d;

    /// <summary>
    /// The draw position at one render frame. When smoothing, translation interpolates from
    /// <see cref="ElevatorState.PreviousPosition"/> by the clamped tick fraction.
    /// </summary>
    public Vector3d DrawPositionAt(float tickFraction, bool smooth)
    {
        // Without smoothing the fraction is 1, giving the current position.
        var fraction = smooth ? Math.Clamp(tickFraction, 0f, 1f) : 1d;
        // Fraction 0.25 with previous 0 and current 4096 gives 1024, drawn as 0.25.
        var position = State.PreviousPosition + (State.Position - State.PreviousPosition) * fraction;
        return position / 4096d;
    }
}
