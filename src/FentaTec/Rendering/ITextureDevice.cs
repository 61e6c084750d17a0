using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>
/// Texture lifecycle and selection, consumed by the cockpit renderer. Kept apart from
/// <see cref="IDisplayDevice"/> because the frame rhythm (clear / present / resize) and
/// resource management are independent concerns that neither platform conflates.
/// </summary>
public interface ITextureDevice
{
    /// <summary>The six universal cube faces; their image-plane orientation is backend-specific.</summary>
    public const int CubeFaceCount = 6;
    /// <summary>
    /// Uploads a BGRA texture and returns its handle. The pixel memory is copied during the
    /// call, so the span only needs to stay valid for its duration.
    /// </summary>
    TextureHandle CreateTexture(in TextureDescription description, ReadOnlySpan<Bgra32> pixels);

    /// <summary>Replaces the full contents of an existing texture's mip level (a same-size replace).</summary>
    void UpdateTexture(TextureHandle texture, int mipLevel, ReadOnlySpan<Bgra32> pixels);

    /// <summary>
    /// Releases a texture's GPU resource. The null handle is a valid no-op; a texture must
    /// be destroyed at a point the previous frame can no longer be rendering with it.
    /// </summary>
    void DestroyTexture(TextureHandle texture);

    /// <summary>
    /// Selects the texture the fixed-function stage samples at <paramref name="unit"/> for
    /// subsequent <see cref="IDraw2DDevice.DrawSprite"/> calls. Slot 0 is the workbench
    /// default — the engine scene on <see cref="WorkbenchLayer.EyePanel"/>, the card capture
    /// everywhere else — per-layer overrides stack on top; unit 1 serves the copilot's auto
    /// library layer (FIDELITY.md §F2.4) whose fill adds to vertex colour, so its unit 0
    /// stays the card capture with a black clear. Null is the unresolved texture.
    /// </summary>
    void SetTexture(int unit, TextureHandle texture);

    /// <summary>
    /// Highest anisotropy multiplier any subsequent <see cref="CreateTexture"/> sampler may
    /// request; lower values clamp them. Samplers reach the device at creation — the original
    /// texturesys set filter state per texture instead (TEXTRANS.cpp) — so a change applies to
    /// textures created afterwards.
    /// </summary>
    void SetTextureQuality(int maxAnisotropy);

    /// <summary>
    /// Reads back a `bgra8-unorm` storage texture's first mip into a caller
    /// buffer, bypassing any present. The file-backed counterpart of the
    /// present-readback seam (FidelityHarness presents into a caller surface).
    /// Blocks once on the GPU; returns nothing until queued device work completes
    /// (the PathTracer screenshot path compiles, dispatches and resolves the
    /// previous frame's stores before reading).
    /// </summary>
    void ReadStorageTexture(TextureHandle texture, Span<Bgra32> destination);

    /// <summary>
    /// Creates a `bgra8-unorm` texture a compute pass writes via
    /// <see cref="IComputeDevice.BindStorageTexture"/> and the cockpit samples normally —
    /// the legacy compositing feedback texture. Never passed to <see cref="UpdateTexture"/>.
    /// </summary>
    TextureHandle CreateStorageTexture(int width, int height, VolumeFormat format, string name);

    /// <summary>
    /// Creates a depth-planar three-dimensional texture of <paramref name="width"/> by
    /// <paramref name="height"/> by <paramref name="depth"/> solid pixels in the given format.
    /// <paramref name="shaderWritten"/> allows storage-buffer upload without immutable copy return.
    /// </summary>
    TextureHandle CreateVolumeTexture(int width, int height, int depth, VolumeFormat format, string name, bool shaderWritten = true);

    /// <summary>Writes a whole volume in documented x-fastest depth-planar order.</summary>
    void UpdateVolumeTexture<T>(TextureHandle texture, ReadOnlySpan<T> data) where T : unmanaged;

    /// <summary>
    /// Reads a backend-created, shader-writable volume back to the host copy. The
    /// counterpart of upload for file-backed offline work whose sources come off disk
    /// (the baked meta-material); destination is exactly
    /// <c>width * height * depth</c> elements, x-fastest, no padding.
    /// </summary>
    void ReadVolumeTexture<T>(TextureHandle texture, Span<T> destination) where T : unmanaged;

    /// <summary>
    /// Selects the volume the fixed-function stage samples at <paramref name="unit"/> for
    /// subsequent volumetric sprites (FIDELITY.md §8.2.1). Null unbinds.
    /// </summary>
    void SetVolumeTexture(int unit, TextureHandle texture);

    /// <summary>
    /// Creates an empty six-face cube with one square mip level per face. Cube faces keep
    /// axis-major order; a valid capture never samples faces still carrying the engine's no-fill.
    /// </summary>
    TextureHandle CreateCubeTexture(int edge, string name);

    /// <summary>Uploads one <paramref name="face"/> (0..5) of a cube.</summary>
    void UpdateCubeFace(TextureHandle cube, int face, ReadOnlySpan<Bgra32> pixels);

    /// <summary>The per-texture bias the original engine wrote as texturesys("lod", N):
    /// negative sharpens, positive softens (TEXTRANS.cpp). Texture-sampling 3D devices only.</summary>
    void SetTextureLodBias(float bias);

    /// <summary>Uploads a compiler-prepared native block-compressed chain. Backends needing
    /// sampled-pixel evidence (Present 3D games) must supply a matching visible proxy; a
    /// graph-only backend ignores it. BC uploads are mip-immutable, unlike <see cref="UpdateTexture"/>.</summary>
    TextureHandle CreateCompressedTexture(in TextureDescription description, BlockFormat format,
        ReadOnlySpan<byte> chain, ReadOnlySpan<Bgra32> proxy, int proxyWidth, int proxyHeight)
        => throw new NotSupportedException("This device does not create block-compressed textures.");

    /// <summary>Council terrain law: point mip filter while preserving diffuse anisotropic minification.</summary>
    void SetPointMips(bool point) { }
}
