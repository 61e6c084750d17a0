using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.WebGpu;

/// <summary>
/// One texture format WebGPU will accept and the reason it is the one used.
/// </summary>
/// <param name="Format">The format the texture is allocated, and the views are made, in.</param>
/// <param name="Widened">False when the format asked for is the format produced.</param>
/// <param name="Reason">Why, when <see cref="Widened"/> is true; empty when it is not.</param>
public readonly record struct WebGpuFormatChoice (
    RhiTextureFormat Format,
    bool Widened,
    string Reason);

/// <summary>
/// The decision the WebGPU backend makes when a texture can be used as storage: a format outside
/// WGSL's storage texel formats cannot have an <c>RhiTextureUsage.Storage</c> view, so the
/// texture is allocated in the storage format the modules were compiled against.
/// <para>
/// This is the single place that decision is made.
/// </para>
/// </summary>
public static class WebGpuFormatPolicy
{
    /// <summary>
    /// The format a texture is allocated in when <paramref name="usage"/> makes it a storage one.
    /// Any other use is the identity; <see cref="WebGpuFormatChoice.Reason"/> is only filled
    /// when the answer is a substitution.
    /// </summary>
    public static WebGpuFormatChoice ForStorage (RhiTextureFormat format, RhiTextureUsage usage, bool tier1)
    {
        if (!usage.HasFlag(RhiTextureUsage.Storage))
        {
            return new WebGpuFormatChoice(format, false, string.Empty);
        }

        // Any usage that includes Storage, even among other flags, goes through the substitution.
        RhiTextureFormat storable = WebGpuStorageFormats.ForStorage(format);

        if (storable == format)
        {
            return new WebGpuFormatChoice(format, false, string.Empty);
        }

        // The reason quotes both sizes; with a 4-byte format widened to an 8-byte one, it reads
        // "at 8 bytes a texel instead of 4".
        return new WebGpuFormatChoice(storable, true, string.Concat(
            $"{format} is not a WGSL storage format, and every module that binds one was compiled as ",
            $"{storable}. The texture is allocated to match, at {storable.BytesPerTexel()} bytes a texel ",
            $"instead of {format.BytesPerTexel()}.",
            tier1
                ? " The adapter would have taken the narrow one; the compiled module would not."
                : string.Empty));
    }
}
