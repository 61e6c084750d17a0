using FentaTec.Core.Numerics;

namespace FentaTec.Game.Igi1.Ai;

/// <summary>
/// One tick of ground movement toward a waypoint: an arrival test in the body frame, else a
/// steering frame built from the yaw and pitch errors, clamped by <see cref="YawClamp"/> and
/// <see cref="PitchClamp"/>.
/// </summary>
public sealed class AiMovementStep
{
    /// <summary>Distance along each body axis within which the waypoint counts as reached.</summary>
    public const double ArrivalThreshold = 1228.8;

    /// <summary>Scale from an angle error in radians to steering input (1/π).</summary>
    public const float AngleToFrame = 1f / 3.1415927f;

    /// <summary>Facing tolerance at doors (π/90 rad).</summary>
    public const float DoorFacingTolerance = MathF.PI / 90f;

    public const float ForwardFull = 1f;

    /// <summary>Yaw error clamp; defaults to π.</summary>
    public float YawClamp { get; set; } = float.Pi;

    public float PitchClamp { get; set; } = float.Pi;

    /// <summary>One tick of the walk: the arrival test on the waypoint's body-axis deltas, else
    /// the clamped steering frame at full forward input.
    /// </summary>
    public AiMovementOutcome Step(Vector3d position, Matrix3f orientation, Vector3d waypoint, float yawError, float pitchError, out AiSteeringFrame frame)
    {
        var delta = new Vector3d(waypoint.X - position.X, waypoint.Y - position.Y, waypoint.Z - position.Z);

        // The first and second columns of the orientation are used as the forward and right axes.
        // Height is never tested, so arrival ignores the vertical offset.
        double forward = (orientation.M31 * delta.Z) + (orientation.M21 * delta.Y) + (orientation.M11 * delta.X);
        double right = (orientation.M32 * delta.Z) + (orientation.M22 * delta.Y) + (orientation.M12 * delta.X);
        // The arrival region is a square of 1228.8 half-width in the body frame, not a circle.
        if (Math.Abs(forward) <= ArrivalThreshold && Math.Abs(right) <= ArrivalThreshold)
        {
            frame = default;
            return AiMovementOutcome.WaypointReached;
        }

        // At the default clamp of π, a yaw error of π/2 becomes a turn input of 0.5.
        frame = new AiSteeringFrame(
            Clamp(yawError, YawClamp) * AngleToFrame,
            Clamp(pitchError, PitchClamp) * AngleToFrame,
            ForwardFull);
        return AiMovementOutcome.Travelling;
    }

    /// <summary>
    /// A NaN error fails both comparisons and passes through unchanged.
    /// </summary>
    private static float Clamp(float value, float limit)
        => value < -limit ? -limit : value > limit ? limit : value;
}

/// <summary>One tick's steering input: turn, pitch and forward.</summary>
public readonly record struct AiSteeringFrame(float Turn, float Pitch, float Forward);
