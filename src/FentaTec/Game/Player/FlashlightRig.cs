using FentaTec.Core.Numerics;

namespace FentaTec.Game.Player;

/// <summary>
/// Attachment channels of the human rig: palette record stride, the position/rotation field
/// offsets within a record, and the bone indices used for attach points.
/// </summary>
public static class HumanAttachPoints
{
    public const int PaletteStride = 132;
    public const int PositionOffset = 24;
    public const int RotationOffset = 36;
    public const int FirstPersonWeapon = 3;
    public const int ThirdPersonWeapon = 22;
    public const int AiEye = 5;
    public const int AiThrow = 16;
    public const int FirstPersonSecondary = 52;
    public const int FirstPersonTertiary = 55;

    /// <summary>
    /// Maps one palette byte offset back to its bone. Returns -1 for a negative offset or one that
    /// is not a position/rotation field.
    /// </summary>
    public static int BoneAt(int paletteOffset, out int field)
    {
        // Negative offsets give a negative remainder here. That never equals either field offset,
        // so they always return -1.
        field = paletteOffset % PaletteStride;
        return paletteOffset >= 0 && field is PositionOffset or RotationOffset ? paletteOffset / PaletteStride : -1;
    }
}

/// <summary>
/// Human torch layer: switching level with latch delays and contact chatter, plus a smoothed,
/// sway-modulated aim direction.
/// </summary>
public sealed class FlashlightRig
{
    /// <summary>
    /// Latch delays before the level starts to change after switching on or off.
    /// </summary>
    public const float OnLatchSeconds = 0.019f;
    public const float OffLatchSeconds = 0.012f;
    /// <summary>Time after which the switch settles to its final level.</summary>
    public const float SettledSeconds = 0.9f;
    /// <summary>
    /// Time after which switching off settles to a level of 0.
    /// </summary>
    public const float DarkSeconds = 0.5f;
    /// <summary>
    /// Aim changes larger than this angle jump straight to the new direction instead of lagging
    /// behind.
    /// </summary>
    public const float SnapDegrees = 60f;
    public const float StrideMetres = 1.6f;
    public const float SwayDegrees = .6f;

    /// <summary>
    /// Time constant, in seconds, of the fast rise during a chatter burst.
    /// </summary>
    private const float ContactRise = 0.004f;

    /// <summary>Chance, 0..1, that switching on from dark chatters before it settles.</summary>
    public float ContactWear { get; set; } = .3f;
    private const int FrameSamples = 8;

    /// <summary>
    /// PositiveInfinity means no transition is running, so AdvanceSwitch leaves Level alone.
    /// </summary>
    private float _from, _switchSeconds = float.PositiveInfinity;
    private int _chatters;
    private float _chatterOn1, _chatterOff1, _chatterOn2, _chatterOff2, _chatterPeak;
    private uint _rng = 0x9e3779b9u;
    private float _swayPhase, _breathPhase;

    public bool IsOn { get; private set; }
    /// <summary>Current light level, 0..1.</summary>
    public float Level { get; private set; }
    public Vector3f Aim { get; private set; } = new(0f, 1f, 0f);
    private bool _hasAim;

    /// <summary>Flips the switch and starts the transition, possibly with one or two chatter bursts.</summary>
    public bool Toggle()
    {
        IsOn = !IsOn;
        _from = Level;
        _switchSeconds = 0f;
        _chatters = 0;
        float wear = Math.Clamp(ContactWear, 0f, 1f);
        // Chatter can only happen when switching on from a level below 0.15. Each toggle draws
        // fresh random burst timings.
        if (IsOn && _from < .15f && NextFloat() < wear)
        {
            // About 35% of chattering switches get a second, weaker burst.
            _chatters = NextFloat() < .35f ? 2 : 1;
            _chatterOn1 = .022f + .025f * NextFloat();
            _chatterOff1 = .030f + .045f * NextFloat();
            _chatterOn2 = OffLatchSeconds + .018f * NextFloat();
            _chatterOff2 = .020f + .030f * NextFloat();
            _chatterPeak = .55f + .4f * NextFloat();
        }
        return IsOn;
    }

    /// <summary>Switches off immediately and abandons any transition.</summary>
    public void ForceOff()
    {
        IsOn = false;
        Level = 0f;
        _from = 0f;
        _switchSeconds = float.PositiveInfinity;
    }

    /// <summary>The next update snaps the aim instead of smoothing it.</summary>
    public void ResetAim() => _hasAim = false;

    /// <summary>
    /// Lagged aim that snaps past 60 degrees, plus a sway derived from walked distance and a
    /// breathing component.
    /// </summary>
    public void Update(float seconds, Vector3f target, Vector3f right, Vector3f up,
        float movedMetres, float paceFraction, float lagHalfLife, float swayScale)
    {
        seconds = MathF.Max(seconds, 0f);
        AdvanceSwitch(seconds);
        // Falls back to the previous aim when the target is near zero length.
        target = target.ReciprocalNormalizedOr(Aim, 1e-6f);
        // One full sway cycle spans StrideMetres walked. Example: 0.8 m moved advances the phase
        // by pi.
        _swayPhase = (_swayPhase + MathF.Max(movedMetres, 0f) / StrideMetres * 2f * MathF.PI) % (2f * MathF.PI);
        _breathPhase = (_breathPhase + seconds * 1.4f) % (2f * MathF.PI);
        float pace = Math.Clamp(paceFraction, 0f, 1f);
        float sway = SwayDegrees * pace * MathF.Max(swayScale, 0f) * (MathF.PI / 180f);
        // Vertical primary with horizontal as the second harmonic, applied on the camera right/up basis.
        float longitudinal = sway * MathF.Sin(_swayPhase);
        float lateral = .5f * sway * MathF.Sin(2f * _swayPhase);
        float pitch = longitudinal + .08f * MathF.Max(swayScale, 0f) *
            (MathF.PI / 180f) * MathF.Sin(_breathPhase * .7f);
        float yaw = lateral + .08f * MathF.Max(swayScale, 0f) *
            (MathF.PI / 180f) * MathF.Sin(_breathPhase);
        Vector3f swayed = (target + right * MathF.Tan(yaw) + up * MathF.Tan(pitch))
            .ReciprocalNormalizedOr(target, 1e-6f);
        // Compares the new direction against cos 60° = 0.5. If the angle is larger, or no aim
        // exists yet, the aim snaps instead of smoothing.
        if (!_hasAim || Vector3f.Dot(Aim, swayed) < MathF.Cos(SnapDegrees * (MathF.PI / 180f)))
        { Aim = swayed; _hasAim = true; return; }
        if (lagHalfLife <= 0f) { Aim = swayed; return; }
        // Exponential lag that is independent of frame rate. Example: seconds equal to lagHalfLife
        // keeps half of the old aim.
        float keep = MathF.Pow(.5f, seconds / lagHalfLife);
        Aim = (Aim * keep + swayed * (1f - keep)).ReciprocalNormalizedOr(swayed, 1e-6f);
    }

    private void AdvanceSwitch(float seconds)
    {
        if (seconds <= 0f || float.IsPositiveInfinity(_switchSeconds)) return;
        float from = _switchSeconds;
        _switchSeconds += seconds;
        // The settle check uses the time at the start of this step, so the final level is applied
        // one update after the threshold is crossed.
        if (from >= (IsOn ? SettledSeconds : DarkSeconds))
        {
            Level = IsOn ? 1f : 0f;
            _switchSeconds = float.PositiveInfinity;
            return;
        }
        float sum = 0f;
        // Averages eight sub-samples across the frame, so short chatter bursts still affect Level
        // even when frames are long.
        for (int i = 1; i <= FrameSamples; i++) sum += Curve(from + seconds * i / FrameSamples);
        Level = sum / FrameSamples;
    }

    /// <summary>
    /// Level at time <paramref name="t"/> after switching: holds during the latch, then decays when
    /// off, or rises with optional chatter bursts and a slight overshoot when on.
    /// </summary>
    private float Curve(float t)
    {
        if (!IsOn)
        {
            if (t < OffLatchSeconds) return _from;
            float decay = t - OffLatchSeconds;
            // Decay has two parts. 85% fades within about 8 ms and 15% lingers with a 90 ms
            // constant. It snaps to 0 once below 0.002.
            float v = _from * (.85f * MathF.Exp(-decay / .008f) + .15f * MathF.Exp(-decay / .09f));
            return v < .002f ? 0f : v;
        }
        if (t < OnLatchSeconds) return _from;
        float s = t - OnLatchSeconds;
        if (_chatters == 0) return SoftStart(s, _from) * Overshoot(s);
        if (s < _chatterOn1) return _chatterPeak * (1f - MathF.Exp(-s / ContactRise));
        s -= _chatterOn1;
        if (s < _chatterOff1) return 0f;
        s -= _chatterOff1;
        if (_chatters > 1)
        {
            if (s < _chatterOn2) return .8f * _chatterPeak * (1f - MathF.Exp(-s / ContactRise));
            s -= _chatterOn2;
            if (s < _chatterOff2) return 0f;
            s -= _chatterOff2;
        }
        // After chatter, the rise starts again from 0 rather than from the level before switching.
        return SoftStart(s, 0f) * Overshoot(s);
    }
    private static float SoftStart(float s, float from) => from + (1f - from) * (1f - MathF.Exp(-s / .01f));
    /// <summary>
    /// Peaks at 6% above full, at the start of the rise, and fades with a 0.18 s constant.
    /// </summary>
    private static float Overshoot(float s) => 1f + .06f * MathF.Exp(-s / .18f);

    /// <summary>
    /// Keeps 24 random bits, so the result lies in [0, 1) and never reaches 1.
    /// </summary>
    private float NextFloat() => (XorShift32.Next(ref _rng) & 0xffffff) / 16777216f;
}
