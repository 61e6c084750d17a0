/*
 * Builds the impact sound sets the host plays: either loaded from the folder named by an
 * environment variable, or synthesised into 16-bit PCM from a seeded xorshift generator. Make
 * calls Variants once per role, and each Variants call runs a generator (Tick, Kill, Thwack or
 * Splatter) once per variant. One seed is passed by reference through every call, so the order of
 * those calls fixes every generated waveform. HitSoundFolder.Read scans role subfolders and parses
 * each .wav with ReadWav, returning null when nothing usable is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaTec.Audio;
using FentaTec.Core.Numerics;

namespace FentaTec.Host.Audio;

/// <summary>
///     The impact sounds, synthesised into PCM at start-up, or read from the folder
///     named by <see cref="OverrideVariable"/>.
/// </summary>
public static class HitSounds
{
    /// <summary>
    ///     Names a folder of replacement audio (.wav files in one folder per role) to use
    ///     instead.
    /// </summary>
    public const string OverrideVariable = "FENTATEC_HIT_SOUNDS";

    private const int Ticks = 8;
    private const int Kills = 6;
    private const int Thwacks = 10;
    private const int Splatters = 8;

    /// <summary>
    /// Lazy defers synthesis until Synthesised is first read, so it is skipped whenever the
    /// override folder yields sounds.
    /// </summary>
    private static readonly Lazy<HitSoundFolder> Cache = new(Make);

    /// <summary>
    /// Read returns null for an unset, blank or missing folder, or one with no usable .wav, and
    /// only then does the synthesised set take its place.
    /// </summary>
    public static HitSoundFolder Current { get; } =
        HitSoundFolder.Read(Environment.GetEnvironmentVariable(OverrideVariable)) ?? Synthesised;

    public static HitSoundFolder Synthesised => Cache.Value;

    private static AudioFormat Format => new(44100, 1, 16);

    private static HitSoundFolder Make()
    {
        var sounds = new List<(string Name, AudioFormat Format, byte[] Samples)>();
        // A fixed starting seed makes the synthesised set identical on every run.
        uint seed = 388817;
        // Hit and headshot-kill roles share the kill list, and the thwack and splatter lists
        // become two separate impact pools.
        var hit = Variants("hit", 8, Tick, sounds, ref seed);
        var kill = Variants("kill", 6, Kill, sounds, ref seed);
        var thwack = Variants("impact.thwack", Thwacks, Thwack, sounds, ref seed);
        var impact = Variants("impact.splatter", 8, Splatter, sounds, ref seed);
        return new HitSoundFolder(sounds, hit, kill, kill, [thwack, impact]);
    }

    /// <summary>
    /// Scales the generator's unit value onto from..to; for example, with from 64, to 82 and a unit
    /// value of 0.5 it gives 73.
    /// </summary>
    private static float Draw(ref uint state, float from, float to) =>
        from + ((to - from) * XorShift32.NextUnit(ref state));

    // ---- Samples. Each call is one variant; every one ends in a release.

    private static (float[] Samples, float Level) Tick(uint seed)
    {
        // Every Draw and Next below advances this state, so inserting or reordering a call shifts
        // all later random values in the variant.
        uint state = seed;
        var samples = new float[(int)(44100 * 0.18f)];
        // A low blip that steps down.
        float drop = Draw(ref state, 64, 82);
        ResonantSynthesis.Noise(samples, 0, 3.2f, (110, Draw(ref state, 4200, 6500)), (0.0004f, 0.004f, Draw(ref state, 0.005f, 0.008f)), XorShift32.Next(ref state));
        ResonantSynthesis.Noise(samples, 0, 6.0f, (180, 900), (0.0005f, 0.006f, 0.008f), XorShift32.Next(ref state));
        // The blip glides from 1.35 times the drawn pitch down to it; a drop of 70 starts at 94.5.
        ResonantSynthesis.Glide(samples, 0, 1.5f, drop * 1.35f, drop, 0.030f, 0.003f, Draw(ref state, 0.045f, 0.060f));
        Release(samples, 0.03f);
        return (samples, Draw(ref state, 0.45f, 0.67f));
    }

    private static (float[] Samples, float Level) Kill(uint seed)
    {
        uint state = seed;
        var samples = new float[(int)(44100 * 0.90f)];
        float start = Draw(ref state, 0.10f, 0.13f);
        float dissonance = Draw(ref state, 0.92f, 1.08f);
        // Only the five middle partials are scaled by the shared dissonance factor of 0.92 to
        // 1.08; the lowest and highest stay as drawn.
        float[] harmony = [Draw(ref state, 620, 700), Draw(ref state, 2450, 2750) * dissonance, Draw(ref state, 4100, 4500) * dissonance,
            Draw(ref state, 4800, 5200) * dissonance, Draw(ref state, 5600, 6300) * dissonance, Draw(ref state, 6900, 7100) * dissonance,
            Draw(ref state, 11000, 12000)];
        ResonantSynthesis.Tones(samples, 0, 0.55f, harmony, (start, 0, 0.005f), XorShift32.Next(ref state), true);
        ResonantSynthesis.Noise(samples, 0, 3, (2000, 12000), (start, 0, 0.005f), XorShift32.Next(ref state), 0, true);
        ResonantSynthesis.Noise(samples, start, 4, (70, 650), (0.002f, 0.030f, 0.025f), XorShift32.Next(ref state));
        ResonantSynthesis.Noise(samples, start, 3.5f, (650, 10000), (0.001f, 0.020f, 0.020f), XorShift32.Next(ref state));
        // The knock's breakpoints after the first few are placed relative to tailAt, so the whole
        // tail moves with this one draw.
        float hitHz = Draw(ref state, 44, 50), tailHz = Draw(ref state, 33, 37), tailAt = Draw(ref state, 0.09f, 0.11f);
        (float Time, float Hz, float Level)[] knock =
        [
            (0, Draw(ref state, 100, 110), -6), (0.012f, 95, 0), (0.030f, 80, -2),
            (0.050f, hitHz, -6), (tailAt, hitHz, -7),
            (tailAt + 0.020f, tailHz, -16), (tailAt + 0.100f, tailHz, -22),
            (tailAt + 0.200f, tailHz + 4, -30), (tailAt + 0.300f, tailHz, -40),
            (tailAt + 0.450f, tailHz, -55), (tailAt + 0.550f, tailHz, -75),
        ];
        ResonantSynthesis.Sweep(samples, start, 1, knock);
        ResonantSynthesis.Sweep(samples, start, 0.35f, [(0, 210, -4), (0.020f, 170, 0), (0.050f, 140, -6), (0.080f, 120, -24), (0.120f, 110, -60)]);
        // The extra knock lands at the start of the tail plus up to 30 ms of jitter.
        ResonantSynthesis.Knock(samples, start + tailAt + Draw(ref state, 0, 0.03f), 0.8f, Draw(ref state, 55, 70), XorShift32.Next(ref state));
        // A brief, quiet echo of the upper partials.
        ResonantSynthesis.Tones(samples, start + 0.15f, 0.012f, harmony.AsSpan(1, 5), (0.04f, 0.06f, 0.08f), XorShift32.Next(ref state), false);
        Release(samples, 0.080f);
        return (samples, 0.97f);
    }

    private static (float[] Samples, float Level) Thwack(uint seed)
    {
        uint state = seed;
        var samples = new float[(int)(44100 * 0.17f)];
        float drop = Draw(ref state, 48, 64);
        ResonantSynthesis.Noise(samples, 0, 2.0f, (2500, 11000), (0.0003f, 0.008f, Draw(ref state, 0.010f, 0.016f)), XorShift32.Next(ref state));
        ResonantSynthesis.Noise(samples, 0, 5.0f, (300, 1400), (0.0005f, 0.012f, Draw(ref state, 0.012f, 0.020f)), XorShift32.Next(ref state));
        ResonantSynthesis.Knock(samples, 0, 2.0f, Draw(ref state, 700, 1100), XorShift32.Next(ref state));
        // The glide's start is jittered by up to 6 ms, and it falls from 1.6 times the drawn
        // pitch; 50 gives 80 down to 50.
        ResonantSynthesis.Glide(samples, Draw(ref state, 0f, 0.006f), 2, drop * 1.6f, drop, 0.030f, 0.016f, Draw(ref state, 0.020f, 0.028f));
        Release(samples, 0.030f);
        return (samples, 0.95f);
    }

    /// <summary>Band-limited noise only, of random length and level.</summary>
    private static (float[] Samples, float Level) Splatter(uint seed)
    {
        uint state = seed;
        // The buffer size depends on this draw, so the variant's length ranges from 0.22 to 0.50
        // seconds.
        float length = Draw(ref state, 0.22f, 0.50f);
        var samples = new float[(int)(44100 * length)];
        ResonantSynthesis.Noise(samples, 0, 0.25f, (1500, 14000), (0.001f, 0.010f, 0.020f), XorShift32.Next(ref state));
        (float Attack, float Peak, float Release) shape = (Draw(ref state, 0.010f, length * 0.35f), Draw(ref state, 0.030f, 0.080f), Draw(ref state, 0.060f, 0.110f));
        ResonantSynthesis.Noise(samples, 0, 1.6f, (Draw(ref state, 600, 900), 3000), shape, XorShift32.Next(ref state), 0.8f);
        ResonantSynthesis.Noise(samples, 0, 0.55f, (2500, 12000), shape, XorShift32.Next(ref state), 0.8f);
        Release(samples, 0.04f);
        return (samples, Draw(ref state, 0.12f, 0.45f));
    }

    /// <summary>A linear fade to zero over the last <paramref name="seconds"/> of the sample.</summary>
    private static void Release(float[] samples, float seconds)
    {
        // Math.Min keeps the fade inside buffers shorter than the release time.
        int fade = Math.Min(samples.Length, (int)(seconds * 44100));
        // Indexing from the end with i as the gain makes the final sample zero and the earliest
        // faded sample (fade - 1) / fade.
        for (int i = 0; i < fade; i++) samples[^(1 + i)] *= (float)i / fade;
    }

    private static List<string> Variants(string name, int count, Func<uint, (float[] Samples, float Level)> make,
        List<(string Name, AudioFormat Format, byte[] Samples)> sounds, ref uint seed)
    {
        var names = new List<string>();
        for (int i = 0; i < count; i++)
        {
            // OR-ing in 1 keeps each variant seed odd and so never zero, a state an xorshift
            // generator cannot leave.
            var (samples, level) = make(XorShift32.Next(ref seed) | 1);
            // Names run remaster.{name}.0 upward, and the list returned holds them in that order.
            string sample = $"remaster.{name}.{i}";
            sounds.Add((sample, Format, ResonantSynthesis.ToPcm(samples, level)));
            names.Add(sample);
        }

        return names;
    }
}

/// <summary>
///     The samples served for hits, kills, headshot kills and the pools of impact sounds.
/// </summary>
public sealed record HitSoundFolder(
    IReadOnlyList<(string Name, AudioFormat Format, byte[] Samples)> Sounds,
    IReadOnlyList<string> Hit,
    IReadOnlyList<string> Kill,
    IReadOnlyList<string> HeadshotKill,
    IReadOnlyList<IReadOnlyList<string>> Impacts
)
{
    /// <summary>
    ///     A folder of .wav per role: hit/, kill/, kill_head/, and one impact*/ folder per
    ///     pool of impact sounds. Null when the folder holds no usable sound.
    /// </summary>
    public static HitSoundFolder? Read(string? folder)
    {
        // A blank or missing folder yields null, so the caller falls back to synthesis.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        var sounds = new List<(string, AudioFormat, byte[])>();

        List<string> Pool(string sub)
        {
            var names = new List<string>();
            string dir = Path.Combine(folder, sub);
            if (!Directory.Exists(dir)) return names;
            // Case-insensitive ordering makes a file's position in its pool follow its file name.
            foreach (string file in Directory.GetFiles(dir, "*.wav").Order(StringComparer.OrdinalIgnoreCase))
            {
                if (ReadWav(file) is not (var format, var pcm)) continue;
                // The key index counts only accepted files, so skipped files leave no gaps in the
                // numbering.
                string key = $"remaster.ref.{sub}.{names.Count}";
                sounds.Add((key, format, pcm));
                names.Add(key);
            }

            return names;
        }

        var hit = Pool("hit");
        var kill = Pool("kill");
        var head = Pool("kill_head");
        var impacts = new List<IReadOnlyList<string>>();
        // Each impact* subfolder becomes its own pool in name order, and only non-empty pools are
        // kept.
        foreach (string sub in Directory.GetDirectories(folder, "impact*").Select(Path.GetFileName).OfType<string>().Order(StringComparer.OrdinalIgnoreCase))
        {
            var pool = Pool(sub);
            if (pool is not null && pool.Count > 0) impacts.Add(pool);
        }

        // An empty kill_head pool reuses the kill list, and a folder with no usable sound at all
        // returns null.
        return sounds.Count == 0 ? null : new HitSoundFolder(sounds, hit, kill, head.Count > 0 ? head : kill, impacts);
    }

    private static (AudioFormat, byte[])? ReadWav(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Anything shorter than a 44-byte header, or lacking R at offset 0 and W at offset 8, is
        // rejected.
        if (bytes.Length < 44 || bytes[0] != 'R' || bytes[8] != 'W') return null;
        AudioFormat? format = null;
        // Chunks are walked from offset 12, each an ASCII id and a little-endian size followed by
        // its body.
        for (int at = 12; at + 8 <= bytes.Length;)
        {
            string id = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
            int size = BitConverter.ToInt32(bytes, at + 4);
            if (size < 0) return null;
            if (id == "fmt ")
            {
                // A fmt body must hold its 16 core bytes and fit in the file, or the file is
                // rejected.
                if (size < 16 || size > bytes.Length - at - 8) return null;
                short channels = BitConverter.ToInt16(bytes, at + 10);
                int rate = BitConverter.ToInt32(bytes, at + 12);
                short bits = BitConverter.ToInt16(bytes, at + 22);
                // Only 16-bit PCM.
                if (BitConverter.ToInt16(bytes, at + 8) != 1 || bits != 16) return null;
                format = new AudioFormat(rate, channels, bits);
            }
            else if (id == "data" && format is not null)
                return (format.Value, bytes[(at + 8)..(at + 8 + Math.Min(size, bytes.Length - at - 8))]);

            // A chunk claiming more bytes than remain ends the walk and yields null.
            if (size > bytes.Length - at - 8) break;
            // Odd-sized chunks carry one pad byte, which size & 1 skips.
            at += 8 + size + (size & 1);
        }

        return null;
    }
}
