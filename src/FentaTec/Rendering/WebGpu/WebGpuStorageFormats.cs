/*
 * Builds, on first use, a map from each storage-texture format that the shader library's
 * reflection declares to the format that binding's WGSL compile uses, by scanning every module
 * variant that compiles to WGSL. ForStorage looks a format up in that map. Translate converts
 * shader storage formats to RHI formats for both sides of each entry. Build throws when two
 * bindings compile the same declared format to different formats, so one allocation format per
 * declared format is guaranteed.
 */
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// Which texture format a storage access is allocated and described as, for each format the
/// shader library names.
/// </summary>
/// <remarks>
/// This is derived from the shader library rather than written down, so the two sides cannot
/// drift apart.
/// </remarks>
public static class WebGpuStorageFormats
{
    /// <summary>
    /// ExecutionAndPublication runs Build at most once under concurrent first access; an exception
    /// Build throws is cached and rethrown on every later access to Widenings.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<RhiTextureFormat, RhiTextureFormat>> Mapping =
        new(Build, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>The compiled format each storage format is allocated in.</summary>
    public static IReadOnlyDictionary<RhiTextureFormat, RhiTextureFormat> Widenings => Mapping.Value;

    /// <summary>
    /// A format no WGSL binding declares, or one the map does not list, comes back unchanged.
    /// </summary>
    public static RhiTextureFormat ForStorage(RhiTextureFormat format) =>
        Widenings.TryGetValue(format, out var compiled) ? compiled : format;

    /// <summary>
    /// The RHI format a shader storage format is described as.
    /// </summary>
    public static RhiTextureFormat Translate(ShaderStorageFormat format) => format switch
    {
        ShaderStorageFormat.R32Uint => RhiTextureFormat.R32Uint,
        ShaderStorageFormat.R32Float => RhiTextureFormat.R32Float,
        ShaderStorageFormat.Rg32Float => RhiTextureFormat.Rg32Float,
        ShaderStorageFormat.Rgba8Unorm => RhiTextureFormat.Rgba8Unorm,
        ShaderStorageFormat.Rgba8Snorm => RhiTextureFormat.Rgba8Snorm,
        ShaderStorageFormat.Rgba8Uint => RhiTextureFormat.Rgba8Uint,
        ShaderStorageFormat.Rgba8Sint => RhiTextureFormat.Rgba8Sint,
        ShaderStorageFormat.Rgba16Float => RhiTextureFormat.Rgba16Float,
        ShaderStorageFormat.Rgba16Uint => RhiTextureFormat.Rgba16Uint,
        ShaderStorageFormat.Rgba16Sint => RhiTextureFormat.Rgba16Sint,
        ShaderStorageFormat.Rgba32Float => RhiTextureFormat.Rgba32Float,
        ShaderStorageFormat.Rgba32Uint => RhiTextureFormat.Rgba32Uint,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not a storage format."),
    };

    private static Dictionary<RhiTextureFormat, RhiTextureFormat> Build()
    {
        var compiled = new Dictionary<RhiTextureFormat, RhiTextureFormat>();
        // Kept only to name the earlier binding in the conflict message; it records the latest
        // binding seen for each declared format.
        var sources = new Dictionary<RhiTextureFormat, string>();

        foreach (var module in ShaderCatalog.Manifest.Modules)
        {
            foreach (var variant in module.Variants.Where(v => v.Compiles(ShaderTarget.Wgsl)))
            {
                var reflection = ShaderCatalog.GetReflection(module.Id, new(variant.Name));
                foreach (var binding in reflection.Bindings)
                {
                    // Bindings missing either format are skipped, because Translate throws for
                    // None.
                    if (binding.Kind != ShaderBindingKind.StorageTexture ||
                        binding.StorageFormat == ShaderStorageFormat.None ||
                        binding.WgslStorageFormat == ShaderStorageFormat.None)
                    {
                        continue;
                    }

                    var stored = Translate(binding.StorageFormat);
                    var widened = Translate(binding.WgslStorageFormat);
                    var source = $"{module.Id}.{variant.Name}:{binding.Name}";

                    // Repeats that agree are allowed: two variants both compiling R32Float as
                    // R32Float leave the entry as it was and just move its source.
                    if (compiled.TryGetValue(stored, out var existing) && existing != widened)
                    {
                        throw new InvalidOperationException(
                            $"The shader library compiled {stored} as {existing} in {sources[stored]} and as {widened} in {source}. A storage texture " +
                            "cannot be allocated to match both.");
                    }

                    compiled[stored] = widened;
                    sources[stored] = source;
                }
            }
        }

        return compiled;
    }
}
