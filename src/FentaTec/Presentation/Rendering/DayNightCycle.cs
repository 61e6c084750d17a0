/*
 * Turns an authored directional light into the light for a simulated hour. Update advances the
 * hour from an automatic day length, a pending sweep and the bracket keys, wraps it into [0, 24),
 * and turns the sun path with the arrow keys. Apply swings the authored direction along a 24-hour
 * arc, attenuates and fades the sun near the horizon, swaps to moonlight when that is brighter,
 * and blends ambient toward a night value. Nightfall, StarVisibility, the directions and the
 * colours are refreshed only by Apply, so they lag behind Update until Apply runs.
 */
using System;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Input;
using FentaTec.Rendering.Sky;

namespace FentaTec.Presentation.Rendering;

public sealed class DayNightCycle
{
    public const float SecondsPerDay = 30f;
    /// <summary>
    /// Automatic time moves in steps of 1/3600 of the configured day length rather than
    /// continuously.
    /// </summary>
    public const float AutomaticTicksPerDay = 3600f;
    public static readonly Vector3f DefaultNightColour = new(0.010f, 0.012f, 0.016f);
    public static readonly Vector3f DefaultNightAmbient = new(0.030f, 0.045f, 0.080f);
    private const float HoursPerDay = 24f;
    private const float Tau = MathF.PI * 2f;
    private const float TurnRate = 0.9f;
    private const float ClearSunSine = 0.5f;
    private const float SunDiscSine = 0.0047f;
    private const float TwilightEndSine = -0.31f;
    private const float TwilightStartSine = 0.15f;
    private float _timeHours = 12f;
    private float _rotX;
    private float _rotY;
    private float _rotZ;
    private float _automaticSeconds;
    /// <summary>
    /// Hours per second and seconds left of the current SweepToHour, which Update spends.
    /// </summary>
    private float _sweepRate;
    private float _sweepLeft;
    private Vector3f _lastDirection = Vector3f.UnitZ;
    private Vector3f _nightColour = DefaultNightColour;
    private Vector3f _nightAmbient = DefaultNightAmbient;
    public Vector3f MoonDirection { get; private set; } = -Vector3f.UnitZ;
    public Vector3f SunDirection { get; private set; } = Vector3f.UnitZ;
    public float TimeHours => _timeHours;
    public Vector3f Direction => _lastDirection;
    public float Moonrise { get; private set; }
    public float Nightfall { get; private set; }
    public float StarVisibility { get; private set; }
    public Vector3f SkySunColour { get; private set; }
    public Vector3f MoonColour { get; private set; }
    /// <summary>
    /// Changed only by ResetForLevel, so a new value marks a level load.
    /// </summary>
    public int LevelEpoch { get; private set; }

    /// <summary>Rotates the sun path about a single world axis.</summary>
    public void RotateAxis(int axis, float radians)
    {
        switch (axis)
        {
            case 0: _rotX += radians; break;
            case 1: _rotY += radians; break;
            case 2: _rotZ += radians; break;
        }
    }

    /// <summary>Sets the time in hours, wrapped to [0, 24).</summary>
    public void SetHour(float hours) => _timeHours = hours - MathF.Floor(hours / HoursPerDay) * HoursPerDay;

    /// <summary>Sweeps forward to an hour over the given number of seconds.</summary>
    public void SweepToHour(float hours, float seconds)
    {
        if (seconds <= 0f)
        {
            SetHour(hours);
            return;
        }
        float target = hours - MathF.Floor(hours / HoursPerDay) * HoursPerDay;
        // Sweeps only go forward: from 22h to 2h the delta of -20 becomes 4 hours.
        float delta = target - _timeHours;
        if (delta < 0f)
            delta += HoursPerDay;
        _sweepRate = delta / seconds;
        _sweepLeft = seconds;
    }

    /// <summary>Resets the hour, the rotations and the night lighting.</summary>
    public void Reset(float startHours = 12f)
    {
        _timeHours = startHours - MathF.Floor(startHours / HoursPerDay) * HoursPerDay;
        _rotX = 0f;
        _rotY = 0f;
        _rotZ = 0f;
        _automaticSeconds = 0f;
        _nightColour = DefaultNightColour;
        _nightAmbient = DefaultNightAmbient;
    }

    /// <summary>
    /// Resets to the override hour, else the level's authored time of day (or the 12h
    /// default), and bumps the level epoch.
    /// </summary>
    public void ResetForLevel(DirectionalLightSettings? authored, float overrideHours = -1f)
    {
        // An authored TimeOfDay of 0 or less counts as unset, and an override of 30 wraps to 6h
        // inside Reset.
        float hours = overrideHours >= 0f
            ? overrideHours
            : authored is { TimeOfDay: > 0f and <= HoursPerDay } a ? a.TimeOfDay : 12f;
        Reset(hours);
        LevelEpoch++;
    }

    private Vector3f Sweep(DirectionalLightSettings authored, out Vector3f reference)
    {
        Vector3f a = authored.Direction;
        float length = a.Length;
        if (length > 1e-5f)
            a /= length;
        float declination = MathF.Asin(Math.Clamp(a.Z, -1f, 1f));
        float azimuth = MathF.Atan2(a.Y, a.X);
        float authoredHour;
        if (authored.TimeOfDay is > 0f and <= HoursPerDay)
            authoredHour = authored.TimeOfDay;
        else
            authoredHour = 12f;
        // latitude is 1 at 12h and 0 at 6h or 18h. Dividing the authored elevation by it gives the
        // arc's peak, so when unclamped the sun reaches its authored elevation at the authored
        // hour. The division is skipped near 6h or 18h, where latitude is close to zero.
        float latitude = MathF.Sin((authoredHour - 6f) / 12f * MathF.PI);
        float pitch = Math.Clamp(MathF.Abs(latitude) > 0.05f ? declination / latitude : declination, 0.15f, 1.5533f);
        // Elevation peaks at 12h, crosses the horizon at 6h and 18h, and bottoms out at 0h, while
        // azimuth turns once per 24 hours. For example, authored (1, 0, 1) at 12h gives a peak of
        // π/4, and at 18h the sun is about (0, 1, 0).
        float hourAngle = (_timeHours - 6f) / 12f * MathF.PI;
        float dilatedPitch = pitch * MathF.Sin(hourAngle);
        float az = azimuth + ((_timeHours - authoredHour) / HoursPerDay * Tau);
        float cp = MathF.Cos(dilatedPitch);
        var sun = new Vector3f(cp * MathF.Cos(az), cp * MathF.Sin(az), MathF.Sin(dilatedPitch));
        Vector3f turned = (Matrix3f.RotationZ(_rotZ) * Matrix3f.RotationY(_rotY) * Matrix3f.RotationX(_rotX)).Transform(sun);
        float tl = turned.Length;
        // UnitZ is the fallback for a degenerate rotated vector.
        turned = tl > 1e-5f ? turned / tl : Vector3f.UnitZ;
        reference = a;
        return turned;
    }

    /// <summary>
    /// The swept vector is unit length, so Z is the sine of the sun's elevation.
    /// </summary>
    public float SunSine(DirectionalLightSettings authored)
        => Sweep(authored, out _).Z;

    /// <summary>
    /// Sets the night colour and ambient; null restores the default.
    /// </summary>
    public void SetNightLighting(Vector3f? colour, Vector3f? ambient)
    {
        _nightColour = colour ?? DefaultNightColour;
        _nightAmbient = ambient ?? DefaultNightAmbient;
    }

    public void Update(KeyboardState keyboard, float deltaSeconds, float automaticSecondsPerDay = 0f)
    {
        ArgumentNullException.ThrowIfNull(keyboard);
        // Returns before any key is read, so a paused frame changes nothing.
        if (deltaSeconds <= 0f)
            return;

        if (automaticSecondsPerDay > 0f)
        {
            _automaticSeconds += deltaSeconds;
            // With a 3600 s day the threshold is 1 s and each step adds about 0.0067 h, while with
            // a 30 s day a 60 fps frame already passes the threshold, so time moves every frame.
            // Turning automatic time off discards any partial step.
            if (_automaticSeconds >= automaticSecondsPerDay / AutomaticTicksPerDay)
            {
                _timeHours += HoursPerDay / automaticSecondsPerDay * _automaticSeconds;
                _automaticSeconds = 0f;
            }
        }
        else
        {
            _automaticSeconds = 0f;
        }

        // The bracket keys shift the time by 0.8 hours per second held.
        float hourTurn = 0.8f * deltaSeconds;
        if (_sweepLeft > 0f)
        {
            // Each step is capped by what remains, so the sweep's total advance equals the
            // requested delta.
            float step = MathF.Min(deltaSeconds, _sweepLeft);
            _timeHours += _sweepRate * step;
            _sweepLeft -= step;
        }
        if (keyboard.IsDown(KeyCode.RightBracket))
            _timeHours += hourTurn;
        if (keyboard.IsDown(KeyCode.LeftBracket))
            _timeHours -= hourTurn;
        // A single wrap after all hour changes lets sweeps and keys cross midnight.
        _timeHours -= MathF.Floor(_timeHours / HoursPerDay) * HoursPerDay;
        float r = TurnRate * deltaSeconds;
        if (keyboard.IsDown(KeyCode.Right))
            _rotZ += r;
        if (keyboard.IsDown(KeyCode.Left))
            _rotZ -= r;
        if (keyboard.IsDown(KeyCode.Up))
            _rotX += r;
        if (keyboard.IsDown(KeyCode.Down))
            _rotX -= r;
        if (keyboard.IsDown(KeyCode.PageUp))
            _rotY += r;
        if (keyboard.IsDown(KeyCode.Home))
            _rotY -= r;
        // Reset also discards any lighting set by SetNightLighting.
        if (keyboard.IsDown(KeyCode.Numpad5))
            Reset();
    }

    public DirectionalLightSettings Apply(DirectionalLightSettings authored)
    {
        Vector3f sun = Sweep(authored, out Vector3f reference);
        // Both fall from 1 to 0 as the sun rises: Nightfall across sun sines -0.35 to 0.1, and
        // StarVisibility across -0.3 to -0.08.
        Nightfall = 1f - Smoothstep(-0.35f, 0.1f, sun.Z);
        StarVisibility = 1f - Smoothstep(-0.3f, -0.08f, sun.Z);
        MoonDirection = -sun;
        SunDirection = sun;
        SkySunColour = authored.Colour;
        Vector3f zenith = AtmosphereTransmittance.At(Math.Max(sun.Z, 0f));
        // Per channel, this is the transmittance at the current elevation divided by the
        // transmittance at the larger of the authored sine and 0.5, capped at 1. Lowering the sun
        // therefore dims and tints it but never brightens it past the authored colour.
        Vector3f horizon = AtmosphereTransmittance.At(Math.Max(reference.Z, ClearSunSine));
        var emissionScale = new Vector3f(
            Math.Min(zenith.X / Math.Max(horizon.X, 1e-6f), 1f),
            Math.Min(zenith.Y / Math.Max(horizon.Y, 1e-6f), 1f),
            Math.Min(zenith.Z / Math.Max(horizon.Z, 1e-6f), 1f));
        // Fades the sun disc within ±0.0047 of the horizon.
        float opacity = Smoothstep(-SunDiscSine, SunDiscSine, sun.Z);
        Vector3f sunColour = authored.Colour * emissionScale * opacity;
        float altitude = sun.Z;
        // Moonlight is zero while the sun is above the horizon and reaches full strength once the
        // sun's sine falls to -0.15.
        float deep = Smoothstep(0f, TwilightStartSine, -sun.Z);
        Vector3f lunarColour = _nightColour * deep;
        MoonColour = lunarColour;
        bool moonup = deep > 0f && Luminance(lunarColour) > Luminance(sunColour);
        Moonrise = moonup ? deep : 0f;
        if (moonup)
        {
            sun = -sun;
            sunColour = lunarColour;
        }
        // Uses the altitude saved before the flip, so ambient follows the sun even under
        // moonlight.
        float twilight = Smoothstep(TwilightEndSine, TwilightStartSine, altitude);
        Vector3f ambient = RatioLerp(_nightAmbient, authored.Ambient, twilight);
        _lastDirection = sun;
        return authored with
        {
            Direction = sun,
            Colour = sunColour,
            Ambient = ambient,
            TimeOfDay = _timeHours,
        };
    }

    private static float Smoothstep(float edge0, float edge1, float x)
    {
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - (2f * t));
    }

    private static Vector3f RatioLerp(Vector3f a, Vector3f b, float t)
        => new(RatioLerp(a.X, b.X, t), RatioLerp(a.Y, b.Y, t), RatioLerp(a.Z, b.Z, t));

    private static float RatioLerp(float a, float b, float t)
    {
        // Interpolates geometrically when both ends are positive: going from 0.03 to 0.3 at t =
        // 0.5 gives 0.03 × √10 ≈ 0.095, not the linear 0.165.
        return a > 1e-6f && b > 1e-6f ? a * MathF.Pow(b / a, t) : a + ((b - a) * t);
    }

    private static float Luminance(Vector3f c) => (0.2126f * c.X) + (0.7152f * c.Y) + (0.0722f * c.Z);
}
