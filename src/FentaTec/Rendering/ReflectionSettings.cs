namespace FentaTec.Rendering;

/// <summary>
/// The reflection system's knobs. The two that matter most: <see cref="Quality"/> decides whether
/// reflections are traced or read from the metadata alone, and <see cref="Thickness"/> decides
/// whether geometry hides what is behind it.
/// </summary>
/// <param name="Quality">How many screen-space steps to march; 0 traces nothing.</param>
/// <param name="Intensity">How strongly reflections show; 0 turns the system off.</param>
/// <param name="MaxRoughness">The roughest a surface may be and still show a reflection.</param>
/// <param name="Thickness">How far behind the traced surface is treated as part of it.</param>
public readonly record struct ReflectionSettings(
    int Quality = 0,
    float Intensity = 1.0f,
    float MaxRoughness = 0.6f,
    float Thickness = 0.5f)
{
    /// <summary>Reflections switched off entirely.</summary>
    public static ReflectionSettings Off { get; } = new(Intensity: 0.0f);

    /// <summary>Whether the pass does anything at all.</summary>
    public bool Enabled => Intensity > 0.0f && MaxRoughness > 0.0f;

    /// <summary>Whether surfaces are traced rather than estimated from metadata.</summary>
    public bool Marches => Enabled && Quality > 0;
}
