using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// Ambient global-illumination content. The first source is one coherent low-frequency
/// environment term; cached three-channel probe volumes can replace it without changing
/// mission data, the player-selectable settings, or presentation.
/// </summary>
public readonly record struct IrradianceVolumeSettings
{
    /// <summary>
    /// All defaults: Enabled false, Intensity 1, Blend 1, no sky colour.
    /// </summary>
    public static IrradianceVolumeSettings Off { get; } = new(Enabled: false);

    /// <summary>
    /// A custom constructor keeps the default values, which a positional record struct would also
    /// give, while the properties stay init-settable.
    /// </summary>
    public IrradianceVolumeSettings(
        bool Enabled = false,
        float Intensity = 1f,
        Vector3f SkyColour = default,
        float Blend = 1f)
        => (this.Enabled, this.Intensity, this.SkyColour, this.Blend) =
            (Enabled, Intensity, SkyColour, Blend);

    /// <summary>
    /// False turns the volume off whatever the other values are.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Multiplier on the volume's contribution; 1 by default.
    /// </summary>
    public float Intensity { get; init; }

    /// <summary>Mission sky colour.</summary>
    public Vector3f SkyColour { get; init; }

    /// <summary>Upper atmosphere classification, 1 where night-like and 0 daytime.
    /// The floor is first registered here, then the dynamic main terrain term is added: floor
    /// intensity 0.25 while dark, 0.05 at mid level, and 0.01 in full daylight.</summary>
    public float Blend { get; init; }

    /// <summary>
    /// A zero sky colour falls back to white, so the default settings never tint the volume to
    /// black. For example (0,0,0) gives (1,1,1), and (0.2,0,0) is kept as it is.
    /// </summary>
    public Vector3f Sky => SkyColour.LengthSquared > 0f
        ? SkyColour
        : new Vector3f(1f, 1f, 1f);

    /// <summary>
    /// Deconstruct is written by hand because the explicit constructor does not produce one.
    /// </summary>
    public void Deconstruct(out bool Enabled, out float Intensity, out Vector3f SkyColour, out float Blend)
        => (Enabled, Intensity, SkyColour, Blend) =
            (this.Enabled, this.Intensity, this.SkyColour, this.Blend);
}
