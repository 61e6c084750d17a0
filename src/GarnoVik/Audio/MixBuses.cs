namespace GarnoVik.Audio;

/// <summary>
/// The four category gains and the quantisation of voice gains.
/// </summary>
public sealed class MixBuses
{
    /// <summary>
    /// One slot per SoundCategory, indexed by its numeric value, so the array length must track the
    /// enum.
    /// </summary>
    private readonly float[] _gains = [1f, 1f, 1f, 1f];

    /// <summary>
    /// Sets one category's gain, clamped to 0..1 and with NaN mapped to silence.
    /// </summary>
    public void Set(SoundCategory category, float gain)
    {
        // NaN is tested before the clamp because Math.Clamp passes NaN through.
        _gains[(int)category] = float.IsNaN(gain) ? 0f : Math.Clamp(gain, 0f, 1f);
    }

    /// <summary>Gets one category's stored gain, 0..1.</summary>
    public float Get(SoundCategory category) => _gains[(int)category];

    /// <summary>
    /// Clamps a gain to 0..1, NaN to silence, and quantises it through the
    /// volume curve.
    /// </summary>
    public static float Quantise(float gain) =>
        AudioVolumeCurve.Quantise(float.IsNaN(gain) ? 0f : Math.Clamp(gain, 0f, 1f));

    /// <summary>
    /// The level a category carries at a gain: the quantised gain times the
    /// category bus.
    /// </summary>
    public float Level(float gain, SoundCategory category) => Quantise(gain) * _gains[(int)category];
}
