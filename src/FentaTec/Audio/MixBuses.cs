namespace FentaTec.Audio;

/// <summary>
/// One gain per channel, and the sum of them.
/// </summary>
/// <remarks>
/// This is the backend-free half of the mixing the engine does: voice through a bus, bus
/// into the output signal.
/// </remarks>
public sealed class MixBuses
{
    // Sized to the category table by construction, so adding a channel needs no edit here.
    readonly float[] _gains = Enum.GetValues<SoundCategory>().Select(_ => 1f).ToArray();

    /// <summary>Sets a channel's gain, clamped to `[0, 1]`; NaN is the same as silent.</summary>
    /// <exception cref="IndexOutOfRangeException"><paramref name="category" /> is not defined.</exception>
    public void Set(SoundCategory category, float gain) =>
        _gains[(int)category] = float.IsNaN(gain) ? 0f : Math.Clamp(gain, 0f, 1f);

    /// <exception cref="IndexOutOfRangeException"><paramref name="category" /> is not defined.</exception>
    public float Get(SoundCategory category) => _gains[(int)category];

    /// <summary>Snaps a gain onto the volume curve, after clamping it to `[0, 1]`; NaN is silent.</summary>
    public static float Quantise(float gain) =>
        AudioVolumeCurve.Quantise(float.IsNaN(gain) ? 0f : Math.Clamp(gain, 0f, 1f));

    /// <summary>
    /// The level one voice contributes to the output: its own gain and its channel's gain,
    /// after the curve.
    /// </summary>
    /// <exception cref="IndexOutOfRangeException"><paramref name="category" /> is not defined.</exception>
    public float Level(float gain, SoundCategory category) => Quantise(gain) * _gains[(int)category];
}
