using FentaTec.Audio;
using FentaTec.Core.Numerics;

namespace FentaTec.Host.Audio;

/// <summary>
/// The flashlight's switch click, synthesised rather than loaded: 90 ms of 16-bit mono at
/// 44.1 kHz for each direction, a short knock and two strikes rung through a set of
/// resonant modes, then low-passed and faded out.
/// </summary>
public static class FlashlightClick
{
    private static readonly float[] ModeHertz = [1420f, 2330f, 3790f, 5470f, 8150f];

    private static readonly float[] ModeQ = [14f, 16f, 16f, 12f, 9f];

    private static readonly float[] ModeGain = [0.55f, 0.8f, 0.7f, 0.45f, 0.3f];

    /// <summary>The format the bytes below are in.</summary>
    public static AudioFormat Format { get; } = new(SampleRate, 1, 16);

    /// <summary>The click that turns the light on. 3 969 mono frames, 44.1 kHz.</summary>
    public static byte[] OnPcm { get; } = Synthesise(on: true);

    /// <summary>The click that puts it out.</summary>
    public static byte[] OffPcm { get; } = Synthesise(on: false);

    public const string OnSoundName = "remaster.flashlight.on";

    public const string OffSoundName = "remaster.flashlight.off";

    public const int SampleRate = 44_100;

    private static byte[] Synthesise(bool on)
    {
        // 90 ms at 44.1 kHz: 0.09 × 44 100 = 3 969 samples.
        const int Samples = 3969;
        var buffer = new float[Samples];
        if (on)
        {
            ResonantSynthesis.Knock(buffer, 0f, 0.35f, 190f, 499995u);
            Strike(buffer, 0.004f, 0.45f, 0.55f, 0.97f, 388817u);
            Strike(buffer, 0.019f, 1.00f, 1.00f, 1.00f, 790980u);
        }
        else
        {
            ResonantSynthesis.Knock(buffer, 0f, 0.28f, 175f, 65308u);
            Strike(buffer, 0.012f, 0.85f, 0.80f, 0.93f, 723581u);
            Strike(buffer, 0.034f, 0.30f, 0.50f, 0.90f, 254442u);
        }

        // A one-pole low-pass, and a linear fade to exact zero at the end.
        const int TailSamples = 220;
        var state = 0f;
        // Coefficient for a 9 kHz cutoff: exp(-2π·9000/44100) ≈ 0.277.
        var carry = MathF.Exp(-(float)(2 * Math.PI * 9000 / SampleRate));
        for (var i = 0; i < Samples; i++)
        {
            state = state * carry + buffer[i] * (1f - carry);
            buffer[i] = state;
        }

        for (var i = 0; i < TailSamples; i++)
        {
            // The last sample is multiplied by 0, so the click ends at exact silence, with no step
            // in the waveform.
            buffer[Samples - 1 - i] *= (float)i / TailSamples;
        }

        // The tiny starting peak keeps the division below finite if every sample were zero.
        var peak = 0.000001f;
        foreach (var sample in buffer)
        {
            peak = MathF.Max(peak, MathF.Abs(sample));
        }

        var pcm = new byte[Samples * 2];
        // Normalises so the loudest sample sits at half of full scale, leaving headroom when
        // mixed.
        var gain = 0.5f / peak;
        for (var i = 0; i < Samples; i++)
        {
            var value = (short)Math.Clamp(MathF.Round(buffer[i] * gain * short.MaxValue),
                short.MinValue, short.MaxValue);
            // Little-endian 16-bit PCM: low byte first.
            pcm[(i * 2) + 0] = unchecked((byte)value);
            pcm[(i * 2) + 1] = (byte)((value >> 8) & 0xFF);
        }

        return pcm;
    }

    private static void Strike(float[] samples, float start, float gain, float brightness,
        float detune, uint seed)
    {
        const float Attack = 8e-05f;
        const float Decay = 0.0005f;
        // A start of 0.019 s lands at sample 837; a start beyond the buffer adds nothing.
        var offset = (int)(start * SampleRate);
        var count = samples.Length - offset;
        if (count <= 0)
        {
            return;
        }

        // The broadband strike: first-differenced noise under a fast attack and decay.
        var exciter = new float[count];
        var sampleSeed = seed;
        float previous = 0f;
        for (var i = 0; i < count; i++)
        {
            var t = i / (float)SampleRate;
            // Rises with the 80 µs attack and dies with the 0.5 ms decay, so the strike is under a
            // few milliseconds long.
            var envelope = (1f - MathF.Exp(-t / Attack)) * MathF.Exp(-t / Decay);
            var noise = XorShift32.NextSigned(ref sampleSeed);
            // Differencing the noise removes its low end and leaves a sharper click.
            exciter[i] = (noise - previous) * envelope;
            previous = noise;
        }

        for (var i = 0; i < count; i++)
        {
            samples[offset + i] += gain * 0.2f *
                (0.4f + (0.6f * brightness)) * exciter[i];
        }

        for (var i = 0; i < ModeHertz.Length; i++)
        {
            // Brightness tames the upper modes only.
            var weight = MathF.Pow(brightness, i * 0.6f);
            // The seed continues from the exciter noise, so each mode's ±2% jitter is fixed per
            // seed and the output is the same on every run.
            var hertz = ModeHertz[i] * detune *
                (1f + 0.02f *
                    XorShift32.NextSigned(ref sampleSeed));
            ResonantSynthesis.Resonate(samples, offset, exciter, hertz, ModeQ[i],
                gain * ModeGain[i] * weight);
        }
    }
}
