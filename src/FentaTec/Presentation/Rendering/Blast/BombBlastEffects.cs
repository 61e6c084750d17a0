using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FentaTec.Core.Configuration;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Presentation.Cameras;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering.Blast;

/// <summary>A blast's contribution to the viewer's concussion, for the post pass to fold in.</summary>
public readonly record struct BlastConcussion(float Flash, float Stun)
{
    /// <summary>
    /// This holds only when both parts are at or below zero. One positive part is enough to count.
    /// </summary>
    public bool IsNone => Flash <= 0f && Stun <= 0f;
}

/// <summary>
/// The bombs that have gone off and are still burning on the client: what they light a frame with,
/// what they do to the crew, and how the camera shakes. Seeded by position, so every player sees
/// the same detonation.
/// </summary>
public sealed class BombBlastEffects
{
    /// <summary>
    /// The blast quality setting, capped at 1 on light platforms; 0 turns blasts off.
    /// </summary>
    public static int Quality => IsLightPlatform
        ? Math.Min(CombatEffectCVars.BlastQuality.Value, 1)
        : CombatEffectCVars.BlastQuality.Value;

    /// <summary>A phone's GPU has the fill rate for the firelight and nothing spare for more.</summary>
    private static bool IsLightPlatform =>
        OperatingSystem.IsBrowser() || OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>The brightest a flash lights anything.</summary>
    private const float PeakLightIntensity = 90f;

    private readonly List<BombBlast> _blasts = new List<BombBlast>();
    private readonly TraumaShake _shake = new TraumaShake();

    public IReadOnlyList<BombBlast> Blasts => _blasts;
    public TraumaShake Shake => _shake;

    public bool IsActive => _blasts.Count > 0 || _shake.IsActive;

    /// <summary>Raised for each blast as it starts.</summary>
    public event Action<BombBlast>? Started;
    public event Action? Cleared;

    /// <summary>
    /// Starts a burst unless blasts are turned off. The listener's shake is delayed by the sound's
    /// travel time, which is why the crew shake a long second after a distant flash has faded.
    /// </summary>
    public BombBlast? Start(Vector3d atUnits, float radiusUnits, Vector3d? listenerMetres)
    {
        // Quality is read on every call, so changing the setting takes effect from the next burst.
        if (Quality <= 0)
            return null;
        // Radius units convert at 4096 per metre. The seed is hashed from the unit position rather
        // than metres, so it matches for everyone given the same world position.
        BombBlast blast = new BombBlast(WorldScene.ToMetres(atUnits), radiusUnits / 4096f, BombBlast.SeedAt(atUnits));
        _blasts.Add(blast);
        if (listenerMetres is Vector3d listener)
        {
            float distance = (float)((listener - blast.CentreMetres).Length);
            float trauma = blast.TraumaAt(distance);
            // The sign of the push is the bomb's own, not the listener's, so everyone is thrown
            // the same way.
            float away = (blast.Seed & 1u) == 0 ? 1f : -1f;
            // The first shake waits for the sound. At 343 m it arrives 1 s late, and the echo
            // follows 0.45 s after that.
            _shake.Add(trauma, BombBlast.ArrivalSeconds(distance), 0.070f, 0.030f * away);
            // The echo: a second, quieter shake a little after the first.
            _shake.Add(trauma * 0.35f, BombBlast.ArrivalSeconds(distance) + 0.45f, 0f, 0f);
        }
        Started?.Invoke(blast);
        return blast;
    }

    /// <summary>Advances one simulation tick, the way <see cref="TraumaShake.Tick"/> does.</summary>
    public void Tick()
    {
        _shake.Tick();
        // The loop walks backwards so that RemoveAt never skips the entry that slides into the
        // freed index.
        for (int i = _blasts.Count - 1; i >= 0; i--)
        {
            _blasts[i].Tick();
            if (_blasts[i].IsSpent)
                _blasts.RemoveAt(i);
        }
    }

    /// <summary>Between worlds: no bombs from world one on world two's frame.</summary>
    public void Clear()
    {
        // Blasts and shake are emptied before listeners hear Cleared, so a handler sees an
        // inactive state.
        _blasts.Clear();
        _shake.Clear();
        Cleared?.Invoke();
    }

    /// <summary>The shake for this frame, scaled by the shake setting.</summary>
    public ShakeSample SampleShake(float blend)
    {
        // Turning blasts off mid-shake silences the shake at once, even though it keeps ticking.
        if (!_shake.IsActive || Quality <= 0)
            return default;
        return _shake.Sample(blend, CombatEffectCVars.BlastShake.Value);
    }

    /// <summary>
    /// The blast's contribution to blindness and deafness at the eye: the strongest of the live
    /// bursts, and nothing once the air has stopped being over-pressured.
    /// </summary>
    public BlastConcussion Concussion(Vector3d eyeMetres, float blend)
    {
        if (Quality <= 0)
            return default;
        float flash = 0f;
        float stun = 0f;
        foreach (BombBlast blast in _blasts)
        {
            float age = blast.Age(blend);
            float distance = (float)(eyeMetres - blast.CentreMetres).Length;
            float seen = blast.ConcussionAt(distance);
            // The flash wears off quickly after the instant; the bang passes
            // the moment the wave has gone by the eye.
            flash = MathF.Max(flash, MathF.Max(seen, 0.25f * (1f - BombBlast.Smooth(blast.RadiusMetres * 3f, blast.RadiusMetres * 12f, distance)))
                * BombBlast.Smooth(0f, 0.02f, age) * MathF.Exp(-age / 0.09f));
            // The stun begins only once the sound reaches the eye. It ramps in over 60 ms, then
            // fades between 0.7 s and 4.5 s after arrival.
            float arrival = BombBlast.ArrivalSeconds(distance);
            float heard = BombBlast.Smooth(arrival, arrival + 0.06f, age) * (1f - BombBlast.Smooth(arrival + 0.7f, arrival + 4.5f, age));
            // Bursts combine by maximum, not sum, so two blasts never stun harder than the worst
            // one.
            stun = MathF.Max(stun, seen * heard);
        }
        // Both values are clamped to 0..1 for the post pass.
        return new BlastConcussion(Math.Clamp(flash, 0f, 1f), Math.Clamp(stun, 0f, 1f));
    }

    /// <summary>
    /// Folds the live bursts into the deferred light set: one slot each, in order, until the span
    /// is full. Returns how many were written.
    /// </summary>
    public int WriteLights(in Camera3D eye, float blend, Span<DeferredLocalLight> lights)
    {
        int written = 0;
        // With blasts off nothing is written, and the caller's span is left untouched.
        if (Quality <= 0)
            return 0;
        // The transposed orientation carries the world-space offset into the eye's frame.
        Matrix3f eyeTransposed = eye.Orientation.Transposed();
        foreach (BombBlast blast in _blasts)
        {
            // Once the span is full, later blasts are dropped. Earlier entries in the list always
            // win a slot.
            if (written >= lights.Length)
                break;
            float age = blast.Age(blend);
            float intensity = blast.LightLevel(age);
            // Near-dark blasts are skipped so that they do not take up a slot. This includes any
            // before age 0, where LightLevel is 0.
            if (intensity <= 0.002f)
                continue;
            // The ball of fire is up in the air, not in the crater, and rises as it burns.
            float lift = blast.FireballRadiusMetres(age) * (0.35f + 0.6f * BombBlast.Smooth(0.2f, 3f, age));
            // The offset is taken in double before narrowing, so large world coordinates still
            // give a precise position near the eye.
            Vector3f fireballLocal = new Vector3f(
                (float)(blast.CentreMetres.X - eye.Position.X),
                (float)(blast.CentreMetres.Y - eye.Position.Y),
                (float)(blast.CentreMetres.Z + lift - eye.Position.Z));
            lights[written++] = new DeferredLocalLight(
                eyeTransposed.Transform(fireballLocal),
                blast.LightReachMetres(age),
                ColourTemperature.ToLinearRgb(BombBlast.LightKelvin(age)),
                PeakLightIntensity * intensity,
                default,
                // The fire is a volume, half the fireball's radius across.
                MathF.Max(0.5f, blast.FireballRadiusMetres(age) * 0.5f),
                default,
                0f);
        }
        return written;
    }
}
