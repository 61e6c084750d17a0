namespace FentaTec.Shaders.Dxil;

using System.Collections.Concurrent;
using System.Reflection;

/// <summary>Catalog for the DXIL backend. External shader modules carry the bytecode on the module
/// itself; otherwise the DXIL resources embedded in this assembly load as a fallback.</summary>
public static class DxilCatalog
{
    private static readonly Assembly Assembly = typeof(DxilCatalog).Assembly;
    private static readonly ConcurrentDictionary<string, byte[]> Cache = new(StringComparer.Ordinal);

    public static ReadOnlyMemory<byte> Get(ShaderModuleId id, ShaderVariant variant, ShaderStage stage)
    {
        if (ShaderCatalog.TryGetExternal(id, out var module))
        {
            // External modules take precedence, with no fallback to embedded resources when their
            // stage is absent.
            return module.Dxil.TryGetValue(stage, out var bytecode)
                ? bytecode
                : throw new InvalidOperationException($"The shader module {module.Name} has no {stage} DXIL.");
        }
        // Embedded bytecode is cached by resource name, so each variant and stage is read from the
        // assembly at most once; external modules bypass the cache.
        return Cache.GetOrAdd(ShaderCatalog.ResourceName(id, variant, ShaderCatalog.StageName(stage) + ".dxil"),
            static name =>
            {
                // The static lambda captures nothing, so the resource name arrives only as the key
                // argument.
                using var stream = Assembly.GetManifestResourceStream(name)
                    ?? throw new InvalidOperationException(
                        $"The DXIL resource {name} is not embedded; run tools/FentaTec.Tools.ShaderBuild.");
                // Sized from Length, and ReadExactly throws if the stream ends before every byte
                // is filled.
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                return bytes;
            });
    }
}
