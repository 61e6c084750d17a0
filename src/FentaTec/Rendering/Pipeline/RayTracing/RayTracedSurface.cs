namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// How one traced geometry's appearance is recorded during a scene update.
/// </summary>
/// <param name="Dynamic">Sets the low bit of <see cref="FlagWord"/>.</param>
/// <param name="Emissive">Glow in the instance's flag word, quantised in sixteenths
/// into its second byte. Zero is the common answer and leaves the word exactly as
/// ordinary geometry always carried it.</param>
internal readonly record struct RayTracedSurface(
    int IndexOffset,
    int IndexCount,
    bool Opaque,
    int MaskLayer,
    int AlbedoLayer = -1,
    bool Dynamic = false,
    float Emissive = 0)
{
    /// <summary>
    /// Example: Emissive 0.5 gives round(8) = 8, stored as 0x800, and adding Dynamic makes it
    /// 0x801. Any positive glow clamps to at least 1, so it never reads as zero. Values above about
    /// 15.94 saturate at 255.
    /// </summary>
    public uint FlagWord => (Dynamic ? 1u : 0u) | (Emissive > 0
        ? (uint)Math.Clamp((int)MathF.Round(Emissive * 16), 1, 255) << 8
        : 0u);
}
