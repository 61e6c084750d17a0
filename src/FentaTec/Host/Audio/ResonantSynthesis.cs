using FentaTec.Core.Numerics;

namespace FentaTec.Host.Audio;

/// <summary>
/// The building blocks the synthesized sounds are made from: resonant
/// band-pass sections, filtered noise beds, sine tones, glides and sweeps,
/// and conversion to 16-bit PCM. Deterministic from the seed alone.
/// </summary>
internal static class ResonantSynthesis
{
    /// <summary>
    /// 44.1 kHz buffers, like the recordings.
    /// </summary>
    public const int SampleRate = 44100;

    /// <summary>
    /// Add a knock: a short noise burst rung at <paramref name="hertz" /> and
    /// at 2.8 times it.
    /// </summary>
    public static void Knock(float[] samples, float start, float gain, float hertz, uint seed)
    {
        var first = (int)(start * SampleRate);
        var length = samples.Length - first;
        if (length <= 0)
        {
            return;
        }

        var excitation = new float[length];
        var state = seed;
        for (var i = 0; i < length; i++)
        {
            var t = i / (float)SampleRate;
            excitation[i] = XorShift32.NextSigned(ref state)
                          * (1f - MathF.Exp(-t / 0.0006f))
                          * MathF.Exp(-t / 0.002f);
        }

        // The overtone at 2.8 times the frequency is inharmonic, which gives a wooden knock rather
        // than a pitched tone.
        Resonate(samples, first, excitation, hertz, 1.5f, gain);
        Resonate(samples, first, excitation, hertz * 2.8f, 2.5f, gain * 0.4f);
    }

    /// <summary>
    /// Add a shaped noise bed: white noise, optionally with random amplitude
    /// dips (<paramref name="grain" />), band-limited by high-pass and low-pass
    /// biquads (<paramref name="band" />, hertz), under an attack / hold /
    /// release <paramref name="shape" />.
    /// </summary>
    public static void Noise(float[] samples, float start, float gain, (float From, float To) band, (float Attack, float Hold, float Release) shape, uint seed, float grain = 0f, bool swell = false)
    {
        var first = (int)(start * SampleRate);
        var length = samples.Length - first;
        if (length <= 0)
        {
            return;
        }

        var bed = new float[length];
        var state = seed;
        var amplitude = 1f;
        var countdown = 0;
        for (var i = 0; i < length; i++)
        {
            if (grain > 0f)
            {
                // When grain > 0, a new dip depth is drawn every 40 to 240 samples. The product of
                // two uniforms biases dips toward shallow ones, and depths beyond full
                // cancellation are clamped to 0 below.
                if (--countdown <= 0)
                {
                    countdown = 40 + (int)(XorShift32.NextUnit(ref state) * 200);
                    amplitude = 1f - grain * XorShift32.NextUnit(ref state) * XorShift32.NextUnit(ref state) * 1.6f;
                }
            }

            bed[i] = XorShift32.NextSigned(ref state) * Math.Max(0f, amplitude);
        }

        // Two passes each way steepen both slopes.
        Filter(bed, band.From, highPass: true);
        Filter(bed, band.To, highPass: false);
        Filter(bed, band.From, highPass: true);
        Filter(bed, band.To, highPass: false);
        for (var i = 0; i < length; i++)
        {
            samples[first + i] += gain * Envelope(i / (float)SampleRate, shape, swell) * bed[i];
        }
    }

    /// <summary>
    /// Add equal-amplitude sines at random starting phases, riding the shape.
    /// </summary>
    public static void Tones(float[] samples, float start, float gain, ReadOnlySpan<float> hertz, (float Attack, float Hold, float Release) shape, uint seed, bool swell = false)
    {
        var first = (int)(start * SampleRate);
        var state = seed;
        foreach (var tone in hertz)
        {
            var phase = XorShift32.NextUnit(ref state) * MathF.Tau;
            // Frequencies are capped at 0.45 of the sample rate so they stay below Nyquist.
            var stride = MathF.Tau * Math.Min(tone, 19845f) / SampleRate;
            for (var i = first; i < samples.Length; i++)
            {
                samples[i] += gain * Envelope((i - first) / (float)SampleRate, shape, swell) * MathF.Sin(phase + stride * (i - first));
            }
        }
    }

    /// <summary>
    /// Add a piecewise-linear sweep: hertz and decibel level interpolated
    /// between (time, hertz, dB) points, the phase accumulated in double
    /// precision. Stops after the last point.
    /// </summary>
    public static void Sweep(float[] samples, float start, float gain, ReadOnlySpan<(float Time, float Hertz, float Db)> points)
    {
        var first = (int)(start * SampleRate);
        var phase = 0.0;
        var at = 0;
        for (var i = first; i < samples.Length && points.Length > 1; i++)
        {
            var t = ( i - first ) / (float)SampleRate;
            // Advances to the segment that contains t; at stops at the last pair, and the check
            // below ends the sweep after the final point.
            while (at < points.Length - 2 && t > points[at + 1].Time)
            {
                at++;
            }

            var (t0, f0, db0) = points[at];
            var (t1, f1, db1) = points[at + 1];
            if (t > t1)
            {
                return;
            }

            // Guards against zero-length segments, where two points share the same time.
            var fraction = Math.Clamp(( t - t0 ) / MathF.Max(t1 - t0, 1e-5f), 0f, 1f);
            phase += Math.Tau * ( f0 + (f1 - f0) * fraction ) / SampleRate;
            samples[i] += gain * MathF.Pow(10f, ( db0 + (db1 - db0) * fraction ) / 20f) * (float)Math.Sin(phase);
        }
    }

    /// <summary>
    /// The shared attack / hold / release: a linear rise, a hold, and an
    /// exponential release. With <paramref name="swell" />, the rise is
    /// exponential instead.
    /// </summary>
    private static float Envelope(float t, (float Attack, float Hold, float Release) shape, bool swell)
    {
        if (t < shape.Attack)
        {
            return swell
                ? MathF.Exp((t - shape.Attack) / MathF.Max(shape.Attack / 7.4f, 1e-4f))
                : t / MathF.Max(shape.Attack, 1e-4f);
        }

        return t < shape.Attack + shape.Hold ? 1f : MathF.Exp(-(t - shape.Attack - shape.Hold) / MathF.Max(shape.Release, 1e-4f));
    }

    private static void Filter(float[] samples, float hertz, bool highPass)
    {
        // One RBJ biquad at Q = 1/sqrt(2), high-pass or low-pass.
        var omega = MathF.Tau * Math.Clamp(hertz, 10f, 19845f) / SampleRate;
        var alpha = MathF.Sin(omega) / 1.4142135f;
        var cosine = MathF.Cos(omega);
        var a0 = 1f + alpha;
        var b1 = (highPass ? -(1f + cosine) : 1f - cosine) / a0;
        var b0 = (highPass ? (1f + cosine) * 0.5f : (1f - cosine) * 0.5f) / a0;
        var a1 = -2f * cosine / a0;
        var a2 = (1f - alpha) / a0;
        var x1 = 0f;
        var x2 = 0f;
        var y1 = 0f;
        var y2 = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var x = samples[i];
            // Reusing b0 as the third coefficient is valid because in these RBJ forms b2 always
            // equals b0.
            var y = b0 * x + b1 * x1 + b0 * x2 - a1 * y1 - a2 * y2;
            x2 = x1;
            x1 = x;
            y2 = y1;
            y1 = y;
            samples[i] = y;
        }
    }

    /// <summary>
    /// A glide: frequency from <paramref name="from" /> to <paramref name="to" />
    /// over <paramref name="glide" /> seconds, with a linear rise then an
    /// exponential decay.
    /// </summary>
    public static void Glide(float[] samples, float start, float gain, float from, float to, float glide, float rise, float decay)
    {
        var first = (int)(start * SampleRate);
        var phase = 0.0;
        for (var i = first; i < samples.Length; i++)
        {
            var t = ( i - first ) / (float)SampleRate;
            var hertz = from + (to - from) * Math.Clamp(t / MathF.Max(glide, 1e-4f), 0f, 1f);
            phase += Math.Tau * hertz / SampleRate;
            var level = t < rise ? t / MathF.Max(rise, 1e-4f) : MathF.Exp(-(t - rise) / decay);
            samples[i] += gain * level * (float)Math.Sin(phase);
        }
    }

    /// <summary>
    /// Add one resonance: the excitation run through an RBJ band-pass section
    /// (constant peak gain) at <paramref name="hertz" /> with quality
    /// <paramref name="q" />, scaled by <paramref name="gain" />.
    /// </summary>
    public static void Resonate(float[] samples, int first, float[] excitation, float hertz, float q, float gain)
    {
        // Clamped below Nyquist; near 19.8 kHz the band-pass still stays stable.
        var omega = MathF.Tau * Math.Min(hertz, 19845f) / SampleRate;
        var alpha = MathF.Sin(omega) / (2f * q);
        var a0 = 1f + alpha;
        var b0 = alpha / a0;
        var b2 = -alpha / a0;
        var a1 = -2f * MathF.Cos(omega) / a0;
        var a2 = (1f - alpha) / a0;
        // Excitation running past the end of the buffer is dropped.
        var count = Math.Min(excitation.Length, samples.Length - first);
        var x1 = 0f;
        var x2 = 0f;
        var y1 = 0f;
        var y2 = 0f;
        for (var i = 0; i < count; i++)
        {
            var x = excitation[i];
            // The band-pass's b1 term is 0, which is why x1 feeds the history but never the
            // output.
            var y = b0 * x + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1;
            x1 = x;
            y2 = y1;
            y1 = y;
            samples[first + i] += gain * y;
        }
    }

    /// <summary>
    /// 16-bit signed PCM, peaks normalized to <paramref name="peakLevel" />,
    /// little-endian.
    /// </summary>
    public static byte[] ToPcm(float[] samples, float peakLevel)
    {
        // The peak floor of 1e-6 prevents dividing by zero on silent input, which then converts to
        // all zeros.
        var peak = 1e-6f;
        foreach (var sample in samples)
        {
            peak = MathF.Max(peak, MathF.Abs(sample));
        }

        var pcm = new byte[samples.Length * 2];
        var scale = peakLevel / peak;
        for (var i = 0; i < samples.Length; i++)
        {
            var value = (short)Math.Clamp(MathF.Round(samples[i] * scale * short.MaxValue), short.MinValue, short.MaxValue);
            pcm[i * 2] = (byte)(value & 0xff);
            // Written low byte first for little-endian PCM; masking after the arithmetic shift
            // drops the sign extension.
            pcm[i * 2 + 1] = (byte)(value >> 8 & 0xff);
        }

        return pcm;
    }
}
