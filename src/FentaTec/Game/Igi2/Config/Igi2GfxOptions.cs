namespace FentaTec.Game.Igi2.Config;

/// <summary>
/// The renderer's scene-detail settings kept in the profile. The fields
/// carry the renderer's own names and define its defaults.
/// </summary>
public sealed class Igi2GfxOptions
{
    /// <summary>
    /// Every default lives in the property initializers. This constructor adds nothing to them.
    /// </summary>
    public Igi2GfxOptions()
    {
    }

    public float ModelDetail { get; set; } = 1f;
    public bool HighQualityForests { get; set; } = true;
    public bool LensFlares { get; set; } = true;
    public float TerrainDetail { get; set; } = 1f;
    public int TextureDetail { get; set; }
    public bool StencilShadows { get; set; }
    public bool TextureCompression { get; set; }
    public bool WindOnForests { get; set; }
    public bool BulletHitEffects { get; set; }

    /// <summary>
    /// Zero is the default, as for the other unset integer detail fields.
    /// </summary>
    public int WaterQuality { get; set; }

    /// <summary>
    /// A copy of these settings.
    /// </summary>
    public Igi2GfxOptions Copy() => (Igi2GfxOptions)MemberwiseClone();
}
