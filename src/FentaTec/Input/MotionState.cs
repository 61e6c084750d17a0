namespace FentaTec.Input;

/// <summary>
/// Rotational motion supplied by platform sensors.
/// Yaw is horizontal rotation and pitch is vertical rotation.
/// Values are accumulated in radians.
/// </summary>
public sealed class MotionState
{
    /// <summary>
    /// Cumulative horizontal rotation since frame start (radians).
    /// </summary>
    public float Yaw { get; private set; }

    /// <summary>
    /// Cumulative vertical rotation since frame start (radians).
    /// </summary>
    public float Pitch { get; private set; }

    /// <summary>Clears cumulative yaw and pitch at frame start.</summary>
    public void BeginFrame()
    {
        // The values are per-frame sums; readers that need a total rotation must accumulate it
        // themselves.
        Yaw = 0f;
        Pitch = 0f;
    }

    /// <summary>Accumulates signed yaw and pitch motion in radians.</summary>
    public void Add(float yaw, float pitch)
    {
        // Several sensor samples in one frame add up; for example, 0.01 and 0.02 give a yaw of
        // 0.03 radians.
        Yaw += yaw;
        Pitch += pitch;
    }
}
