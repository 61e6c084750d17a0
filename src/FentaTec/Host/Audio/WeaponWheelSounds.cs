using FentaTec.Audio;

namespace FentaTec.Host.Audio;

/// <summary>
/// The armed-weapon chooser's audition sounds. Original sample data,
/// synthesised once and cached.
/// </summary>
public static class WeaponWheelSounds
{
    /// <summary>
    /// Names under which the synthesised samples are offered.
    /// </summary>
    public const string TickSoundName = "remaster.wheel.tick";
    public const string ChooseSoundName = "remaster.wheel.choose";

    public const int SampleRate = 44_100;

    public static AudioFormat Format { get; } = new(SampleRate, 1, 16);

    public static IReadOnlyList<(string Name, byte[] Samples)> All => Cache.Value;

    /// <summary>
    /// Synthesised on first read of All and shared afterwards; the second values are the levels
    /// passed to the PCM conversion.
    /// </summary>
    private static readonly Lazy<(string Name, byte[] Samples)[]> Cache = new(() =>
    [
        (TickSoundName, ResonantSynthesis.ToPcm(Tick(), 0.3f)),
        (ChooseSoundName, ResonantSynthesis.ToPcm(Choose(), 0.45f))
    ]);

    /// <summary>Facet tick — a small dry knock.</summary>
    private static float[] Tick()
    {
        // 35 ms at 44100 Hz is 1543 samples, the division truncating.
        var buffer = new float[SampleRate * 35 / 1000];
        ResonantSynthesis.Knock(buffer, 0, 1.0f, 2900f, seed: 0x71C4);
        return buffer;
    }

    /// <summary>Confirm — a dry low knock with a high excitation on the onset.</summary>
    private static float[] Choose()
    {
        // 90 ms at 44100 Hz is 3969 samples; the high knock starts 0.018 in.
        var buffer = new float[SampleRate * 90 / 1000];
        ResonantSynthesis.Knock(buffer, 0, 0.8f, 420f, seed: 0xC40E);
        ResonantSynthesis.Knock(buffer, 0.018f, 0.7f, 2300f, seed: 0x5E1A);
        return buffer;
    }
}
