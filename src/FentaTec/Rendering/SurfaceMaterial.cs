namespace FentaTec.Rendering;

/// <summary>
/// The material vocabulary shared by shaded, reflected, and traced draws: roughness, metallic
/// response, emissive intensity, whether the surface casts render-graph occlusion, whether it
/// must not feed temporal history, and its specialized surface behavior (glass, matte, rain)
/// plus whether it authors procedural detail of its own. <see cref="IsDefault"/> tells whether
/// an instance equals <see cref="Default"/>.
/// </summary>
public readonly record struct SurfaceMaterial(float Roughness = 0.6f, float Metallic = 0f, float Emissive = 0f,
    bool CastsOcclusion = true, bool NoHistory = false, bool Glass = false, bool Matte = false,
    bool Rain = false)
{

	/// <summary>
	/// The packed emissive value of a surface that neither emits nor casts occlusion.
	/// </summary>
	public const float ExcludedFromOcclusion = 0.25f;

    /// <summary>Whether the surface authors procedural detail of its own.</summary>
    public bool AuthoredDetail { get; init; }

    /// <summary>
    /// Every other property takes its parameter default, so this equals a parameterless instance;
    /// IsDefault compares against it, and record equality also includes AuthoredDetail.
    /// </summary>
    public static SurfaceMaterial Default { get; } = new(0.6f);

    /// <summary>
    /// An emissive sky surface that casts no occlusion.
    /// </summary>
    public static SurfaceMaterial Sky { get; } = new(
        Emissive: 1f, CastsOcclusion: false);

    /// <summary>
    /// A display-only 3D player body: matte and casting no occlusion.
    /// </summary>
    public static SurfaceMaterial Body { get; } = new(
        CastsOcclusion: false, Matte: true);

    /// <summary>Packed steps per full unit of emission — exactly the byte's remaining resolution.</summary>
    private const float EmissiveStepsPerUnit = 16f;

    /// <summary>Absolute emission ceiling.</summary>
    public const float MaximumEmissive = 7.9375f;

    /// <summary>
    /// Quantizes an emission strength into a byte-scaled value: 128 plus sixteen steps per unit,
    /// rounded to the nearest step. The strength is first clamped between a sixteenth and
    /// <see cref="MaximumEmissive"/>, so the result lies between 129/255 and 255/255.
    /// </summary>
    public static float PackEmissive(float strength)
    {
        // The lower bound keeps any positive strength at least one step above 128, so a tiny
        // emission never rounds down to the non-emitting byte. Example: 2.5 gives 128 + 40 = 168,
        // so 168/255.
        float clamped = Math.Clamp(strength, 1f / EmissiveStepsPerUnit, MaximumEmissive);
        return MathF.Round(128f + clamped * EmissiveStepsPerUnit) / 255f;
    }

    /// <summary>
    /// The emissive value this material writes: the packed emission when the surface emits,
    /// otherwise <see cref="ExcludedFromOcclusion"/> for a surface that casts no occlusion,
    /// and zero for an ordinary caster that emits nothing.
    /// </summary>
    public float PackedEmissive
    {
        get
        {
            // Emission wins over the occlusion flag: an emissive surface that casts no occlusion
            // still writes its packed emission, never 0.25.
            if (Emissive > 0f)
            {
                return PackEmissive(Emissive);
            }

            // 0.25 is about 63.75/255, below the emissive range that starts at 129/255, so the two
            // cases stay apart.
            if (!CastsOcclusion)
            {
                return ExcludedFromOcclusion;
            }

            return 0f;
        }
    }

    /// <summary>Whether this material equals <see cref="Default"/>.</summary>
    public bool IsDefault => this == Default;
}
