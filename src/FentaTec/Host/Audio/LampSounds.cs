using FentaTec.Audio;
using FentaTec.Core.Numerics;

namespace FentaTec.Host.Audio;

public static class LampSounds
{
    public const string SwitchName = "remaster.lamp.switch";
    public const string StarterName = "remaster.lamp.starter";
    public const string StarterAltName = "remaster.lamp.starter.alt";
    public const string TubeHumName = "remaster.lamp.hum.tube";
    public const string IgnitorName = "remaster.lamp.ignitor";
    public const string DischargeHumName = "remaster.lamp.hum.discharge";
    public const string FilamentName = "remaster.lamp.filament";
    public const string OffName = "remaster.lamp.off";
    public const string SputterName = "remaster.lamp.sputter";

    /// <summary>
    /// Matches ResonantSynthesis.SampleRate; the helpers place samples at that rate, so a different
    /// value here would shift every onset and pitch.
    /// </summary>
    public const int SampleRate = 44_100;
    public static AudioFormat Format { get; } = new(SampleRate, 1, 16);

    private const float HumHertz = 100f;

    /// <summary>
    /// Built lazily on first read of All, so no synthesis runs at startup. Every take is normalized
    /// to half of full scale, so the sounds are equally loud at their peaks whatever their raw sum.
    /// </summary>
    private static readonly Lazy<(string Name, byte[] Pcm)[]> Cache = new(() =>
        [
            (SwitchName, ResonantSynthesis.ToPcm(WallSwitch(), 0.5f)),
            (StarterName, ResonantSynthesis.ToPcm(Starter(334_375, 1f), 0.5f)),
            (StarterAltName, ResonantSynthesis.ToPcm(Starter(241_881, 0.92f), 0.5f)),
            (TubeHumName, ResonantSynthesis.ToPcm(TubeHum(), 0.5f)),
            (IgnitorName, ResonantSynthesis.ToPcm(Ignitor(), 0.5f)),
            (DischargeHumName, ResonantSynthesis.ToPcm(DischargeHum(), 0.5f)),
            (FilamentName, ResonantSynthesis.ToPcm(Filament(), 0.5f)),
            (OffName, ResonantSynthesis.ToPcm(BallastOff(), 0.5f)),
            (SputterName, ResonantSynthesis.ToPcm(Sputter(), 0.5f))
        ]);

    /// <summary>
    /// The nine lamp sounds as named 16-bit mono PCM, synthesized once on first use.
    /// </summary>
    public static IReadOnlyList<(string Name, byte[] Pcm)> All => Cache.Value;

    /// <summary>
    /// The wall switch: a knock with filtered click noise.
    /// </summary>
    private static float[] WallSwitch()
    {
        var samples = Buffer(0.11f);
        ResonantSynthesis.Knock(samples, 0f, 0.4f, 150, 0x5A17);
        Strike(samples, 0.003f, 1, [1250, 2050, 3350, 4900, 7200], [10, 12, 12, 10, 8], 0x9C04);
        Strike(samples, 0.0095f, 0.35f, [1180, 1930, 3150], [9, 10, 10], 0x2E61);
        return Finish(samples, 9500f);
    }

    /// <summary>
    /// The glow starter: a metallic snap and a short burst of noise rung at two
    /// resonances. Two takes share the shape.
    /// </summary>
    private static float[] Starter(uint seed, float detune)
    {
        var samples = Buffer(0.09f);
        // The detune scales every partial together, so the alternate take sounds like a slightly
        // lower starter of the same kind.
        Strike(samples, 0f, 0.7f, [2900 * detune, 4600 * detune, 6800 * detune, 9100 * detune], [18, 18, 16, 12], seed);
        // Derived from the seed so each take's breath noise differs while staying reproducible.
        var state = seed ^ 0xA5A5u;
        // 529 samples is about 12 ms at 44.1 kHz, roughly five of the 2.5 ms decays, so the breath
        // has died out before the array ends.
        var breath = new float[529];
        for (var i = 0; i < breath.Length; i++)
        {
            var t = i / (float)SampleRate;
            breath[i] = XorShift32.NextSigned(ref state) * (1f - MathF.Exp(-t / 0.0002f)) * MathF.Exp(-t / 0.0025f);
        }

        // Starts 44 samples (about 1 ms) in, so the breath follows the snap rather than masking
        // it.
        ResonantSynthesis.Resonate(samples, 44, breath, 3500 * detune, 1.2f, 0.9f);
        ResonantSynthesis.Resonate(samples, 44, breath, 7000 * detune, 1.5f, 0.6f);
        Buzz(samples, 0.002f, 0.05f, 0.18f, 3, 0.002f, 0.012f);
        return Finish(samples, 11000f);
    }

    /// <summary>
    /// The tube lighting up: a knock, a brief ring, then a mains hum that swells
    /// and fades out.
    /// </summary>
    private static float[] TubeHum()
    {
        var samples = Buffer(1.8f);
        ResonantSynthesis.Knock(samples, 0f, 0.25f, 110, 0x7E11);
        Strike(samples, 0f, 0.12f, [3100f, 5300f], [25, 22], 0x1F2D);
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (float)SampleRate;
            // A 12 ms attack, a flash that settles to 42% within about 60 ms, then a cosine fade
            // from 0.75 s to the 1.8 s end.
            var envelope = (1f - MathF.Exp(-t / 0.012f))
                         * (0.42f + 0.58f * MathF.Exp(-t / 0.060f))
                         * Fade(t, 0.75f, 1.8f);
            samples[i] += 0.55f * envelope * Hum(t, 2.2f, 1f);
        }

        return Finish(samples, 7000f);
    }

    /// <summary>
    /// The ignition strike: a tight cloud of arcs, each its own short bright
    /// resonance, over a low buzz that holds through them.
    /// </summary>
    private static float[] Ignitor()
    {
        const float seconds = 0.5f;
        // 40 ms past the last arc leaves room for the ring and the buzz release to decay before
        // Finish fades the tail.
        var samples = Buffer(seconds + 0.04f);
        var state = 0x1C17u;
        // One arc slot every 10 ms over half a second, about 50 slots; each one draws from the
        // shared state, so changing the order of the draws changes the whole cloud.
        for (var t = 0.002f; t < seconds; t += 0.010f)
        {
            if (Unit(ref state) < 0.12f)
            {
                continue; // some arcs are skipped at random
            }

            // Jitter of ±0.8 ms keeps the arcs off a rigid 100 Hz grid.
            var instant = t + (Unit(ref state) - 0.5f) * 0.0016f;
            var gain = 0.45f + 0.55f * Unit(ref state);
            Spark(samples, instant, gain, ref state);
        }

        Buzz(samples, 0f, seconds, 0.12f, 2.5f, 0.010f, 0.020f);
        return Finish(samples, 12000f);
    }

    /// <summary>
    /// The discharge-lamp hum: a short burst of low-passed arc noise over a
    /// mains hum that fades out, with a faint high resonance on top.
    /// </summary>
    private static float[] DischargeHum()
    {
        const float seconds = 2.6f;
        var samples = Buffer(seconds);
        ResonantSynthesis.Knock(samples, 0f, 0.8f, 85, 0x2D44);
        var state = 0x6B9Au;
        var low = 0f;
        // One-pole coefficient for a 400 Hz low-pass; the noise is scaled by 1 - pole so its level
        // stays independent of the cutoff.
        var pole = MathF.Exp(-MathF.Tau * 400f / SampleRate);
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (float)SampleRate;
            low = low * pole + XorShift32.NextSigned(ref state) * (1 - pole);
            samples[i] += 2.2f * low * (1 - MathF.Exp(-t / 0.005f)) * MathF.Exp(-t / 0.06f);
            var level = (1f - MathF.Exp(-t / 0.04f))
                      * (0.5f + 0.5f * MathF.Exp(-t / 0.35f))
                      * Fade(t, 1.2f, seconds);
            samples[i] += 0.5f * level * Hum(t, 1.5f, 0.55f);
        }

        // Drawn after the first loop from the same state, so its noise continues that sequence;
        // reordering the loops changes both.
        var glow = new float[samples.Length];
        for (var i = 0; i < glow.Length; i++)
        {
            var t = i / (float)SampleRate;
            glow[i] = XorShift32.NextSigned(ref state) * MathF.Exp(-t / 0.80f) * Fade(t, 1.6f, seconds);
        }

        // The 0.8 Q keeps the 5.2 kHz band wide, and the 0.05 gain keeps it a faint glow under the
        // hum.
        ResonantSynthesis.Resonate(samples, 0, glow, 5200f, 0.8f, 0.05f);
        return Finish(samples, 9000f);
    }

    /// <summary>
    /// The filament: a bright ring at several partials and a brief buzz.
    /// </summary>
    private static float[] Filament()
    {
        var samples = Buffer(0.14f);
        Strike(samples, 0f, 0.6f, [4300f, 7100f, 10200f], [35, 30, 25], 0x4F11);
        Buzz(samples, 0f, 0.03f, 0.05f, 1.2f, 0.001f, 0.020f);
        return Finish(samples, 14000f);
    }

    /// <summary>
    /// Ballast off: a knock and a click with the hum dying away.
    /// </summary>
    private static float[] BallastOff()
    {
        var samples = Buffer(0.16f);
        ResonantSynthesis.Knock(samples, 0f, 0.5f, 120, 0x0FF5);
        Strike(samples, 0.001f, 0.3f, [1800f, 3200f], [9f, 9f], 0x77A1);
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (float)SampleRate;
            samples[i] += 0.4f * MathF.Exp(-t / 0.04f) * Hum(t, 2.0f, 0.8f);
        }

        return Finish(samples, 8000f);
    }

    /// <summary>
    /// Sputter: irregular arcs, each followed by a short buzz, at random gaps.
    /// </summary>
    private static float[] Sputter()
    {
        var samples = Buffer(0.38f);
        var state = 0x5B77u;
        var nextArc = 0.002f;
        // Arcs start only before 0.33 s; the buffer runs to 0.38 s, leaving room for the last buzz
        // and its release.
        while (nextArc < 0.33f)
        {
            var arc = 0.006f + 0.024f * Unit(ref state);
            Spark(samples, nextArc, 0.5f + 0.4f * Unit(ref state), ref state);
            Buzz(samples, nextArc, arc, 0.5f, 3f, 0.0015f, 0.004f);
            // The next arc waits for the whole buzz plus a gap of 6 to 36 ms, so arcs never
            // overlap.
            nextArc += arc + 0.006f + 0.03f * Unit(ref state);
        }

        return Finish(samples, 10000f);
    }

    /// <summary>
    /// The 100 Hz mains hum: three partials soft-clipped by tanh, near a sine at
    /// low drive and squared toward a buzz at high drive, normalized by the drive.
    /// </summary>
    private static float Hum(float t, float drive, float brightness)
    {
        var phase = MathF.Tau * HumHertz * t;
        var fundamental = MathF.Sin(phase)
                        + 0.35f * MathF.Sin(2f * phase + 0.7f)
                        + 0.15f * brightness * MathF.Sin(3f * phase + 1.9f);
        // Dividing by tanh(1.3·drive) keeps the peak near 1 at any drive; 1.3 roughly matches the
        // largest sum of the three partials.
        return MathF.Tanh(drive * fundamental) / MathF.Tanh(drive * 1.3f);
    }

    /// <summary>
    /// Add the hum over a span with an exponential attack and release.
    /// </summary>
    private static void Buzz(float[] samples, float start, float length, float gain, float drive, float attack, float release)
    {
        var first = (int)(start * SampleRate);
        // The hum continues for five release constants past the span, by which point it has fallen
        // to under 1%, and the loop is clipped at the buffer end.
        var last = Math.Min(samples.Length, (int)((start + length + 5 * release) * SampleRate));
        for (var i = first; i < last; i++)
        {
            var t = (i - first) / (float)SampleRate;
            var level = (1f - MathF.Exp(-t / attack)) * (t < length ? 1f : MathF.Exp(-(t - length) / release));
            // The hum phase uses absolute time rather than time within the span, so overlapping
            // buzzes stay phase-locked to one mains cycle.
            samples[i] += gain * level * Hum(i / (float)SampleRate, drive, 1f);
        }
    }

    /// <summary>
    /// One arc: differentiated noise under a tight exponential, rung at three
    /// fixed resonances.
    /// </summary>
    private static void Spark(float[] samples, float start, float gain, ref uint state)
    {
        var first = Math.Max(0, (int)(start * SampleRate));
        // 4 ms is 176 samples, ten times the 0.4 ms decay, and is cut short at the end of the
        // buffer.
        var length = Math.Min(samples.Length - first, (int)(0.004f * SampleRate));
        if (length <= 0)
        {
            return;
        }

        var envelope = new float[length];
        var previous = 0f;
        for (var i = 0; i < length; i++)
        {
            var t = i / (float)SampleRate;
            var noise = XorShift32.NextSigned(ref state);
            // Differencing successive noise samples tilts the burst toward high frequencies,
            // giving it the sharp tick of an arc.
            envelope[i] = (noise - previous) * MathF.Exp(-t / 0.0004f);
            previous = noise;
        }

        for (var i = 0; i < length; i++)
        {
            samples[first + i] += gain * 0.5f * envelope[i];
        }

        ResonantSynthesis.Resonate(samples, first, envelope, 2600f, 6f, gain * 0.5f);
        ResonantSynthesis.Resonate(samples, first, envelope, 4400f, 6f, gain * 0.45f);
        ResonantSynthesis.Resonate(samples, first, envelope, 6900f, 5f, gain * 0.30f);
    }

    /// <summary>
    /// A filtered-click strike with partials ringing above its own body.
    /// </summary>
    private static void Strike(float[] samples, float start, float gain, float[] hertz, float[] q, uint seed)
    {
        var first = (int)(start * SampleRate);
        var length = samples.Length - first;
        if (length <= 0)
        {
            return;
        }

        var excitation = new float[length];
        var state = seed;
        var previous = 0f;
        for (var i = 0; i < length; i++)
        {
            var t = i / (float)SampleRate;
            var noise = XorShift32.NextSigned(ref state);
            excitation[i] = (noise - previous) * (1f - MathF.Exp(-t / 0.00008f)) * MathF.Exp(-t / 0.0005f);
            previous = noise;
        }

        for (var i = 0; i < length; i++)
        {
            samples[first + i] += gain * 0.15f * excitation[i];
        }

        for (var i = 0; i < hertz.Length; i++)
        {
            // Each higher partial is 0.8 times as loud as the one below, so for example the fifth
            // plays at about 0.41.
            var tone = MathF.Pow(0.8f, i);
            // Each partial is detuned by up to ±2% from the strike's own noise state, so the same
            // seed always rings the same way.
            ResonantSynthesis.Resonate(samples, first, excitation, hertz[i] * (1f + 0.02f * XorShift32.NextSigned(ref state)), q[i], gain * 0.7f * tone);
        }
    }

    private static float[] Buffer(float seconds)
    {
        return new float[(int)(seconds * SampleRate)];
    }

    private static float Fade(float t, float from, float to)
    {
        // Holds at 1 until from, reaches 0 at to, and follows a raised-cosine half period between
        // them.
        return t <= from ? 1f : t >= to ? 0f : 0.5f + 0.5f * MathF.Cos(MathF.PI * (t - from) / (to - from));
    }

    /// <summary>
    /// A one-pole low-pass at <paramref name="cutoff" />, then a linear fade
    /// over the last 220 samples so the sound ends in silence.
    /// </summary>
    private static float[] Finish(float[] samples, float cutoff)
    {
        var smoothing = 0f;
        // The pole of a one-pole low-pass; exp(-2π·fc/fs) sets the -3 dB point near the cutoff.
        var pole = MathF.Exp(-MathF.Tau * cutoff / SampleRate);
        for (var i = 0; i < samples.Length; i++)
        {
            smoothing = smoothing * pole + samples[i] * (1f - pole);
            samples[i] = smoothing;
        }

        var fade = Math.Min(samples.Length, 220);
        for (var i = 0; i < fade; i++)
        {
            // samples[^(1 + i)] walks back from the end: the last sample gets a factor of 0 and
            // the 220th from the end gets 219/220.
            samples[^(1 + i)] *= i / (float)fade;
        }

        return samples;
    }

    private static float Unit(ref uint state)
    {
        // Maps NextSigned's signed output onto 0 to 1.
        return (XorShift32.NextSigned(ref state) + 1f) * 0.5f;
    }
}
