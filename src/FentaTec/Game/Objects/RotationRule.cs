using FentaTec.Core.Numerics;

namespace FentaTec.Game.Objects;

/// <summary>
/// The rotation equations spinning objects run once per tick: the speed ramp, the angle
/// advance with its wraparound, the resulting orientation and the sound level.
/// </summary>
/// <remarks>
/// The speed and angle steps are computed through <see cref="X87"/>'s arithmetic.
/// </remarks>
public static class RotationRule {
    /// <summary>
    /// The duration of one tick, in seconds.
    /// </summary>
    public const float TickSeconds = 1.0f / 30.0f;

    /// <summary>
    /// The degree-to-radian factor.
    /// </summary>
    private const float DegreesToRadians = 0.017453293f;

    /// <summary>
    /// The speed step toward the target, clamped at it.
    /// </summary>
    /// <returns>The speed to write back.</returns>
    public static float StepSpeed(float current, float target, float acceleration) {
        if (current == target) {
            return current;
        }

        if (current < target) {
            // Both steps use X87 arithmetic so rounding follows the extended-precision path; the
            // result is only narrowed to float once it has been kept below the target.
            X87 step = ((X87)acceleration * (X87)TickSeconds) + (X87)current;
            // Overshoot is clamped at the target; for example, current 0.9 with acceleration 3
            // gives 1.0 against target 1.0 and returns exactly 1.0.
            return !(step.Value > target) ? step.F : target;
        }

        var falling = (X87)current - ((X87)acceleration * (X87)TickSeconds);
        // The falling step clamps at the target the same way, so the speed never drops below it.
        return !(falling.Value < target) ? falling.F : target;
    }

    /// <summary>
    /// The angle advance with its wraparound below 360 degrees.
    /// </summary>
    public static float StepAngle(float angle, float speed) {
        // Only angles at or above 360 wrap; a negative speed can give a negative angle, which is
        // returned unchanged.
        var stepped = (((X87)speed * (X87)TickSeconds) + (X87)angle).F;
        if (stepped >= 360.0f) {
            X87 wrapped;
            do {
                wrapped = (X87)stepped - (X87)360.0f;
                stepped = wrapped.F;
            } while (wrapped.Value >= 360.0);
        }

        return stepped;
    }

    /// <summary>
    /// The world orientation assembled from the angles in degrees: a rotation about Z alone when
    /// the other two angles are zero, otherwise the engine's euler rotation, applied after the
    /// placed frame.
    /// </summary>
    public static Matrix3f Orientation(Matrix3f placed, float x, float y, float z) {
        // Zero X and Y use the plain Z rotation, which can round differently from the full euler
        // form.
        Matrix3f motion = x == 0.0f && y == 0.0f
            ? Matrix3f.RotationZ(z * DegreesToRadians)
            : Matrix3f.FromEngineEulerAngles(x * DegreesToRadians, y * DegreesToRadians, z * DegreesToRadians);
        // The placed frame goes on the left, so the motion is applied within the placed frame.
        return placed * motion;
    }

    /// <summary>
    /// The sound level of the rotation: the sum of each speed over its authored value, clamped
    /// at unity, with a negative or NaN total meaning silence.
    /// </summary>
    public static float SoundLevel(
        float speedX,
        float speedY,
        float speedZ,
        float authoredX,
        float authoredY,
        float authoredZ) {
        // A zero authored value can make a term infinite or NaN; the check below turns a NaN total
        // into silence.
        float total = (speedZ / authoredZ) + (speedX / authoredX) + (speedY / authoredY);
        // Written as a negated comparison so that NaN counts as silence along with negative
        // totals.
        if (!(total >= 0.0f)) {
            return 0.0f;
        }

        return Math.Min(total, 1.0f);
    }
}
