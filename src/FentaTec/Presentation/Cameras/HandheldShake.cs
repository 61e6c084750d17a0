using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Cameras;

/// <summary>
/// The low ambient sway a held camera carries.
/// <para>
/// Built from <see cref="SmoothValueNoise"/>: the yaw, pitch, and roll each draw on an independent
/// channel of one source, at their own frequency, so they never repeat together. The amplitudes
/// below are the largest angle any channel reaches; <see cref="MaximumYaw"/>,
/// <see cref="MaximumPitch"/>, and <see cref="MaximumRoll"/> say what to expect.
/// </para>
/// </summary>
public sealed class HandheldShake
{
    /// <summary>
    /// The frequencies are not simple multiples of each other, so the three channels do not fall
    /// back into step.
    /// </summary>
    private const float YawFrequency = 0.55f;   // Hz
    private const float PitchFrequency = 0.47f; // Hz
    private const float RollFrequency = 0.23f;  // Hz
    private const float YawAmplitude = 0.0045f;   // rad
    private const float PitchAmplitude = 0.0035f; // rad
    private const float RollAmplitude = 0.0030f;  // rad

    private readonly SmoothValueNoise _noise;

    /// <summary>
    /// The same seed always gives the same sway, so two shakes made with the same seed move
    /// together.
    /// </summary>
    public HandheldShake(uint seed = 1446221)
    {
        _noise = new(seed);
    }

    /// <summary>The largest yaw the shake applies, in radians, at full weight.</summary>
    public static float MaximumYaw => YawAmplitude;

    /// <summary>The largest pitch the shake applies, in radians, at full weight.</summary>
    public static float MaximumPitch => PitchAmplitude;

    /// <summary>The largest roll the shake applies, in radians, at full weight.</summary>
    public static float MaximumRoll => RollAmplitude;

    /// <summary>
    /// Sample the shake's three angular components at a time, scaled by weight.
    /// </summary>
    /// <param name="seconds">Elapsed time.</param>
    /// <param name="weight">In [0, 1] - how much of the sway to apply.</param>
    public void Sample(float seconds, float weight, out float yaw, out float pitch, out float roll)
    {
        // Zero or negative weight returns all zeros without sampling the noise.
        if (weight <= 0f) { yaw = pitch = roll = 0f; return; }

        // >1 would amplify the channels past the amplitudes a caller sizes its pose for.
        float weighted = Math.Clamp(weight, 0f, 1f);
        yaw = _noise.Channel(seconds, YawFrequency, 0f) * YawAmplitude * weighted;
        // Each channel samples at its own offset, so channels that share the source still read
        // different parts of it.
        pitch = _noise.Channel(seconds, PitchFrequency, 17.3f) * PitchAmplitude * weighted;
        roll = _noise.Channel(seconds, RollFrequency, 41.7f) * RollAmplitude * weighted;
    }

    /// <summary>
    /// Roll a look rotation about its view axis - the one piece of the shake a plain yaw/pitch
    /// rotation cannot carry. The result is the right and up rows turned through <paramref name="roll"/>.
    /// </summary>
    public static Matrix3f ApplyRoll(in Matrix3f look, float roll)
    {
        // Returning early keeps a zero roll from changing the matrix at all through sin and cos
        // rounding.
        if (roll == 0f) return look;
        float sin = MathF.Sin(roll), cos = MathF.Cos(roll);
        Vector3f right = look.Row1;
        Vector3f up = look.Row2;
        Vector3f rightRolled = new(
            right.X * cos + up.X * sin,
            right.Y * cos + up.Y * sin,
            right.Z * cos + up.Z * sin);
        Vector3f upRolled = new(
            up.X * cos - right.X * sin,
            up.Y * cos - right.Y * sin,
            up.Z * cos - right.Z * sin);
        // The view axis row is left as it is; only right and up turn about it, so the basis stays
        // orthonormal.
        return Matrix3f.FromRows(rightRolled, upRolled, look.Row3);
    }
}
