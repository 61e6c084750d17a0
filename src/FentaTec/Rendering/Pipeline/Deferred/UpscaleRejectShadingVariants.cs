using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Deferred;

/// <summary>One build of the reject-shading kernel and the workgroup storage it needs.</summary>
public readonly record struct UpscaleRejectShadingVariant(ShaderVariant Variant, uint WorkgroupStorageBytes);

/// <summary>
/// The builds of the reject-shading kernel, widest tile first: a wider tile shares more of its
/// neighbourhood through workgroup storage and so needs more of it.
/// </summary>
public static class UpscaleRejectShadingVariants
{
    /// <summary>Every build, widest first; the last fits the 16 KiB every device offers.</summary>
    public static IReadOnlyList<UpscaleRejectShadingVariant> All { get; } =
    [
        new(new ShaderVariant("wide"), 32 * 1024),
        new(ShaderVariant.Default, 16 * 1024),
    ];

    /// <summary>
    /// The widest build that fits <paramref name="workgroupStorageBytes"/> and that
    /// <paramref name="compiles"/> accepts; the narrowest build when none does.
    /// </summary>
    public static UpscaleRejectShadingVariant Select(uint workgroupStorageBytes, Func<ShaderVariant, bool> compiles)
    {
        ArgumentNullException.ThrowIfNull(compiles);
        foreach (var candidate in All)
            if (candidate.WorkgroupStorageBytes <= workgroupStorageBytes && compiles(candidate.Variant))
                return candidate;
        return All[^1];
    }
}
