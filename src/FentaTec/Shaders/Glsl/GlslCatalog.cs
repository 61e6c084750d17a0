/*
 * Returns GLSL source text for a shader stage: external modules registered with ShaderCatalog
 * supply it from their own Glsl map, while built-in modules read a UTF-8 embedded resource from
 * this assembly and cache its text by resource name.
 */
namespace FentaTec.Shaders.Glsl;

using System.Collections.Concurrent;
using System.Reflection;
using System.Text;

/// <summary>The embedded GLSL sources, keyed by module, variant and stage.</summary>
public static class GlslCatalog
{
    private static readonly Assembly Assembly = typeof(GlslCatalog).Assembly;
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);

    /// <summary>The GLSL source of one stage, throwing when the module has none.</summary>
    public static string Get(ShaderModuleId id, ShaderVariant variant, ShaderStage stage)
    {
        // External modules win over embedded resources and skip the cache; a null Glsl map or
        // absent stage throws instead of falling back to an embedded copy.
        if (ShaderCatalog.TryGetExternal(id, out var external))
            return external.Glsl != null && external.Glsl.TryGetValue(stage, out var source) ? source
                : throw new InvalidOperationException($"The shader module {external.Name} has no {stage} GLSL.");

        return Cache.GetOrAdd(
            key: ShaderCatalog.ResourceName(id, variant, $"{ShaderCatalog.StageName(stage)}.glsl"),
            valueFactory: static name =>
            {
                // A missing resource throws inside the factory, so nothing is cached and a later
                // call tries the lookup again.
                using var stream = Assembly.GetManifestResourceStream(name)
                                   ?? throw new InvalidOperationException($"The GLSL resource {name} is not embedded; run tools/FentaTec.Tools.ShaderBuild.");
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return reader.ReadToEnd();
            });
    }
}
