using System.Runtime.CompilerServices;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Presentation.Cameras;

/// <summary>Trauma-driven camera shake</summary>
/// <remarks>
/// <para>
/// Deliveries are queued with a delay and raise one shared trauma value when their tick
/// arrives. Trauma decays linearly, and its square scales smooth noise on yaw, pitch, roll
/// and a small eye offset. A delivery may also carry a pitch/yaw kick that rings down on a
/// damped oscillator.
/// </para>
/// </remarks>
public sealed class TraumaShake
{
    /// <summary>
    /// Largest noise yaw in radians at full trauma; the sampled noise is scaled by trauma squared
    /// times the caller's scale.
    /// </summary>
    private const float MaxYaw = 0.085f;
    private const float MaxPitch = 0.07f;
    private const float MaxRoll = 0.11f;
    private const float MaxOffsetMetres = 0.09f;

    /// <summary>
    /// Noise rates for the fast rattle, the slower sway and the roll channel, passed to each noise
    /// channel with the sample time in seconds.
    /// </summary>
    private const float Rattle = 17.0f;
    private const float Sway = 4.2f;
    private const float Roll = 2.1f;

    // Full trauma decays to rest in about 1.7 seconds.
    private const float DecayPerSecond = 0.6f;

    // Two damped kicks: the oscillator's frequency and its damping.
    private const float KickFrequency = 7.0f;
    private const float KickDamping = 4.5f;
    private const float MaxKickRadians = 0.09f;
    private const float MaxPunch = 0.07f;
    /// <summary>
    /// Fixed seed, so the same hit sequence always gives the same shake pattern.
    /// </summary>
    private readonly SmoothValueNoise _noise = new(2124460453u);
    private int _ticks;
    private float _trauma;
    /// <summary>
    /// These previous values are taken at the start of each Tick, before any delivery lands, so
    /// Sample blends from the pre-hit state toward the new one.
    /// </summary>
    private float _previousTrauma;
    private float _kickPitch;
    private float _kickYaw;
    private float _kickPitchSpeed;
    private float _kickYawSpeed;
    private float _previousKickPitch;
    private float _previousKickYaw;

    /// <summary>Pending deliveries, each landing on its own tick</summary>
    private readonly List<Arrival> _arrivals = [];

    /// <summary>
    /// Raw trauma in [0,1] after the last Tick; Sample blends between it and the previous value.
    /// </summary>
    public float Trauma => _trauma;

    /// <summary>
    /// The kick test counts a still-ringing oscillator as active even after trauma has decayed to
    /// zero.
    /// </summary>
    public bool IsActive => _trauma > 0f || _arrivals.Count > 0
        || MathF.Abs(_kickPitch) + MathF.Abs(_kickYaw) > 1e-5f;

    /// <summary>Register one damage source</summary>
    /// <remarks>
    /// <para>
    /// The delay is rounded to whole ticks and the amount is clamped to [0,1]; a later
    /// delivery raises the running trauma rather than resetting it.
    /// </para>
    /// </remarks>
    public void Add(float amount, float delaySeconds, float kickPitch = 0f, float kickYaw = 0f)
    {
        // Zero or negative amounts are dropped, so they never queue an entry or a kick.
        if (amount <= 0f)
        {
            return;
        }

        // Example: a delay of 0.1 s gives 3 ticks. A zero or negative delay lands on the very next
        // Tick, because Tick increments before it checks.
        _arrivals.Add(new Arrival(
            _ticks + (int)MathF.Round(Math.Max(0f, delaySeconds) * TicksPerSecond),
            Math.Clamp(amount, 0f, 1f),
            kickPitch,
            kickYaw));
    }

    /// <summary>Forget everything – a respawn starts the shake from rest</summary>
    public void Clear()
    {
        // Clears the previous values as well, so a Sample right after Clear does not blend from
        // the old shake.
        _arrivals.Clear();
        _trauma = _previousTrauma = 0f;
        _kickPitch = _kickYaw = _kickPitchSpeed = _kickYawSpeed = 0f;
        _previousKickPitch = _previousKickYaw = 0f;
    }

    public void Tick()
    {
        // The counter moves first, so deliveries due on this tick number land in this Tick.
        _ticks++;
        _previousTrauma = _trauma;
        _previousKickPitch = _kickPitch;
        _previousKickYaw = _kickYaw;

        // Deliveries whose tick has come land now.
        for (int i = _arrivals.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so RemoveAt does not skip the next entry; entries with equal
            // ticks all land together.
            Arrival a = _arrivals[i];
            if (a.Tick > _ticks)
            {
                continue;
            }

            // Stacked hits saturate at 1 instead of overflowing.
            _trauma = MathF.Min(1f, _trauma + a.Amount);

            // Each delivery turns its kick into an impulse on the oscillator.
            _kickPitchSpeed += a.KickPitch * a.Amount * KickFrequency * 2.5f;
            // The impulse is kick times amount times 17.5; a 0.05 rad kick at full amount adds
            // 0.875 rad/s.
            _kickYawSpeed += a.KickYaw * a.Amount * KickFrequency * 2.5f;
            _arrivals.RemoveAt(i);
        }

        // Linear decay.
        _trauma = MathF.Max(0f, _trauma - DecayPerSecond / TicksPerSecond);

        // Semi-implicit Euler on a damped oscillator.
        const float w2 = KickFrequency * KickFrequency * MathF.PI * MathF.PI;
        // The velocity is updated before the position, which is what makes the step semi-implicit.
        // The constant w2 here is 49π², about 484.
        _kickPitchSpeed += (-w2 * _kickPitch - 2 * KickDamping * _kickPitchSpeed) / TicksPerSecond;
        _kickYawSpeed += (-w2 * _kickYaw - 2 * KickDamping * _kickYawSpeed) / TicksPerSecond;
        // Kicks are clamped to ±0.09 rad, so even a large impulse cannot overshoot that.
        _kickPitch = Math.Clamp(_kickPitch + _kickPitchSpeed / TicksPerSecond, -MaxKickRadians, MaxKickRadians);
        _kickYaw = Math.Clamp(_kickYaw + _kickYawSpeed / TicksPerSecond, -MaxKickRadians, MaxKickRadians);
    }

    /// <summary>The shake at this moment</summary>
    /// <param name="blend">Fraction of the current tick, <c>[0,1]</c> – trauma is blended between
    /// its last two values so a decaying tail stays as steady as the tick rate allows.</param>
    public ShakeSample Sample(float blend, float scale)
    {
        // A zero or negative scale, or an idle shake, returns default, which IsNone treats as no
        // change.
        if (scale <= 0f || !IsActive)
        {
            return default;
        }

        float t = Math.Clamp(blend, 0f, 1f);
        // Linear blend; a blend of 0.5 between 0.4 and 0.38 gives 0.39.
        float trauma = _previousTrauma + (_trauma - _previousTrauma) * t;

        // Squaring trauma is what makes frequent small hits saturate rather than add up.
        float amount = trauma * trauma * scale;
        // Sub-tick time keeps the noise moving smoothly between ticks; at tick 30 with blend 0.5
        // this is about 1.017 s.
        float time = (_ticks + t) / TicksPerSecond;

        // Each angle mixes 55% rattle with 45% sway; each channel uses a different offset so the
        // axes move independently.
        float yaw = (_noise.Channel(time, Rattle, 0f) * 0.55f
            + _noise.Channel(time, Sway, 23f) * 0.45f) * MaxYaw * amount;
        float pitch = (_noise.Channel(time, Rattle, 7f) * 0.55f
            + _noise.Channel(time, Sway, 31f) * 0.45f) * MaxPitch * amount;
        float roll = _noise.Channel(time, Roll, 47f) * MaxRoll * amount;

        // The eye offset comes from three separate noise channels, scaled to at most 0.09 m at
        // full amount.
        Vector3f offset = new Vector3f(
            _noise.Channel(time, 13.6f, 13f),
            _noise.Channel(time, 11.9f, 19f),
            _noise.Channel(time, 15.3f, 29f))
            * (MaxOffsetMetres * amount);

        // The kicks blend linearly between their last two values.
        float kickPitch = (_previousKickPitch + (_kickPitch - _previousKickPitch) * t) * scale;
        float kickYaw = (_previousKickYaw + (_kickYaw - _previousKickYaw) * t) * scale;

        // Only the kicks are added to yaw and pitch; roll, offset and punch come from trauma
        // alone.
        return new ShakeSample(yaw + kickYaw, pitch + kickPitch, roll, offset, MaxPunch * amount);
    }

    /// <summary>Fold a sample into an eye</summary>
    public static Camera3D Apply(in Camera3D eye, in ShakeSample sample)
    {
        // IsNone ignores Punch, so a sample carrying only punch returns the eye unchanged.
        if (sample.IsNone)
        {
            return eye;
        }

        // Row1, Row2 and Row3 are used as right, up and forward.
        Matrix3f wm = eye.Orientation;
        Vector3f right = wm.Row1;
        Vector3f up = wm.Row2;
        Vector3f forward = wm.Row3;

        // Yaw about the camera's own up so it never rolls; then pitch about the new right.
        (right, forward) = Turn(right, forward, sample.Yaw);
        (up, forward) = Turn(up, forward, sample.Pitch);

        // The roll is applied after yaw and pitch, about the turned basis.
        Matrix3f turned = Matrix3f.FromRows(right, up, forward);
        Matrix3f oriented = HandheldShake.ApplyRoll(in turned, sample.Roll);

        // The offset follows the unturned axes, so the shake rotation does not swing the eye
        // position.
        Vector3f shift =
            wm.Row1 * sample.Offset.X + wm.Row2 * sample.Offset.Y + wm.Row3 * sample.Offset.Z;
        Vector3d shifted = new(eye.Position.X + shift.X, eye.Position.Y + shift.Y, eye.Position.Z + shift.Z);
        return new Camera3D(shifted, oriented);
    }

    /// <summary>
    /// Rotates the pair within their own plane; both results keep their length and stay
    /// perpendicular.
    /// </summary>
    private static (Vector3f X, Vector3f Y) Turn(Vector3f x, Vector3f y, float angle)
    {
        // A zero angle returns the inputs exactly, avoiding rounding from cos and sin.
        if (angle == 0f)
        {
            return (x, y);
        }

        float c = MathF.Cos(angle);
        float s = MathF.Sin(angle);
        return (x * c - y * s, y * c + x * s);
    }

    // Shake ticks per second.
    private const int TicksPerSecond = 30;
    /// <summary>
    /// Tick is the absolute tick number on which the delivery lands, compared with the running
    /// counter.
    /// </summary>
    private readonly record struct Arrival(int Tick, float Amount, float KickPitch, float KickYaw);
}

/// <summary>One frame's displacement of the shared shake's own axes</summary>
/// <remarks>
/// <para>
/// Radians for the angles; the offset runs along the eye's own axes. A sample with all
/// angles and the offset at zero leaves the eye unchanged.
/// </para>
/// </remarks>
public readonly record struct ShakeSample(
    float Yaw,
    float Pitch,
    float Roll,
    Vector3f Offset,
    float Punch)
{
    /// <summary>
    /// Punch is left out on purpose, so a sample carrying only punch still counts as no change to
    /// the eye.
    /// </summary>
    public bool IsNone => Yaw == 0f && Pitch == 0f && Roll == 0f && Offset == default;
}
