using System.Runtime.InteropServices;
using FentaTec.Rendering.Rhi;
using FentaTec.Shaders;

namespace FentaTec.Rendering.Pipeline.Draw2D;

/// <summary>
/// The 2D pass: flat textured triangles and signed-distance-field text, drawn in the order the frame
/// recorded them. It owns none of its textures or atlases; the frame does, and tells this pass about
/// them only through <see cref="TextureHandle"/> and <see cref="ForgetTexture"/>.
///
/// One geometry ring is shared by both sub-pipelines, so a mixed sequence of images and text fills one
/// buffer rather than being forced into a separate pass that would break the back-to-front order.
/// </summary>
public sealed partial class Sprite2DPass : IDisposable
{
    /// <summary>Where the signed-distance parameters begin in the push block, in bytes.</summary>
    private const int SdfPushOffset = 16;

    /// <summary>The size of the loading screen's push block, in floats.</summary>
    private const int LoadingPushFloats = 16;

    private readonly IRhiDevice _device;
    private readonly ITextureBindingSource _textures;
    private readonly RhiTextureFormat _targetFormat;
    private readonly RhiTextureFormat _depthFormat;
    private readonly SpritePipelineSet _sprites;
    private readonly SpriteGeometryRing _geometry;
    private readonly TextureBindGroupCache _groups;

    // Signed-distance text and the layer's sprites, built on first use. A set that draws into the
    // intermediate layer is kept apart from one that draws into the backbuffer.
    private SpritePipelineSet? _text;
    private SpritePipelineSet? _layerSprites;
    private SpritePipelineSet? _layerText;

    // The fullscreen backdrop pipeline, if one was built.
    private Passes.FullscreenPipeline? _backdrop;
    private float _projectionWidth;
    private float _projectionHeight;

    /// <summary>The frame being appended to, for the ring's rotation; set by <see cref="BeginFrame"/>.</summary>
    private int _frame;

    private bool _disposed;

    /// <summary>The bind group layout every texture group of this pass is built against.</summary>
    public IRhiBindGroupLayout TextureLayout { get; }

    /// <summary>
    /// Whether draws go into the scene's intermediate colour layer instead of the backbuffer.
    /// </summary>
    public bool DrawsIntoLayer { get; set; }

    /// <summary>Clears this frame's geometry ring and records the projection used for the next draws.</summary>
    public void BeginFrame(int frameInFlight, float width, float height)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _frame = frameInFlight;
        // The ring slot for this frame is cleared here, so the GPU must have finished with that
        // slot's buffers from the frame that last used it.
        _geometry.Reset(frameInFlight);
        SetProjection(width, height);
    }

    /// <summary>
    /// Geometry is recorded in the backbuffer's top-left pixel coordinates; the shader maps that
    /// projection into the backend's clip space.
    /// </summary>
    public void SetProjection(float width, float height)
    {
        _projectionWidth = width;
        _projectionHeight = height;
    }

    /// <summary>Uploads this frame's geometry. Called once, after the last draw has been appended.</summary>
    public void EndFrame() => _geometry.Flush(_device, _frame);

    /// <summary>Draws flat textured triangles in the caller's recording order.</summary>
    public void DrawTriangles(
        IRhiRenderPassEncoder pass, ReadOnlySpan<Vertex2D> vertices,
        ReadOnlySpan<ushort> indices, TextureHandle texture, BlendMode blend)
    {
        ArgumentNullException.ThrowIfNull(pass);
        // This is checked before the empty test, so a bad index count throws even when there are
        // no vertices.
        RequireTriangles(indices);
        // Empty draws return before any pipeline or bind group is set, so nothing is appended to
        // the ring and the encoder state is left as it was.
        if (vertices.IsEmpty || indices.IsEmpty)
        {
            return;
        }
        // Flat sprites always use the set built for the backbuffer, whether or not DrawsIntoLayer
        // is set.
        pass.SetPipeline(Sprites.ForBlend(blend));
        BindTexture(pass, texture);
        PushProjection(pass);
        Append(pass, vertices, indices);
    }

    /// <summary>Draws signed-distance-field text in the caller's recording order.</summary>
    public void DrawText(
        IRhiRenderPassEncoder pass, ReadOnlySpan<Vertex2D> vertices,
        ReadOnlySpan<ushort> indices, TextureHandle atlas, in SdfTextParams parameters, BlendMode blend)
    {
        ArgumentNullException.ThrowIfNull(pass);
        RequireTriangles(indices);
        if (vertices.IsEmpty || indices.IsEmpty)
        {
            return;
        }

        SpritePipelineSet set;
        // Backbuffer text and layer text are built lazily and kept apart, because layer pipelines
        // blend additive draws differently and both may be needed in one run.
        if (!DrawsIntoLayer)
        {
            set = _text ??= new SpritePipelineSet(
                _device, ShaderModuleId.Sdf, TextureLayout, _targetFormat,
                [BlendMode.Opaque, BlendMode.AlphaBlend, BlendMode.Additive],
                _depthFormat, intoLayer: false);
        }
        else if (_layerText is { } composing)
        {
            set = composing;
        }
        else
        {
            // Built on the first text draw into the layer and reused after that; it uses the same
            // three blend modes as the backbuffer set.
            set = _layerText = new SpritePipelineSet(_device, ShaderModuleId.Sdf, TextureLayout, _targetFormat, [BlendMode.Opaque, BlendMode.AlphaBlend, BlendMode.Additive], _depthFormat, true);
        }

        pass.SetPipeline(set.ForBlend(blend));
        BindTexture(pass, atlas);
        // Twenty floats: the projection in the first four, then thirteen text parameters from the
        // fifth; only the module's reflected push size is sent, so any trailing floats are never
        // uploaded.
        Span<float> push = stackalloc float[20];
        push.Clear();
        push[0] = _projectionWidth;
        // The height is negated so that the shader can turn top-left pixel coordinates, with y
        // growing downward, into clip space, where y grows upward.
        push[1] = -_projectionHeight;
        // The text parameters start at the fifth float, which is byte 16, matching SdfPushOffset;
        // the two floats after the projection stay zero as padding.
        WriteTextParameters(push[4..], in parameters);
        // Sending exactly PushDataBytes keeps the upload the same size as the push range declared
        // in the pipeline layout.
        pass.SetPushData(MemoryMarshal.AsBytes(push)[..set.PushDataBytes]);
        Append(pass, vertices, indices);
    }

    /// <summary>Lets the next draw against this texture rebuild its bind group.</summary>
    public void ForgetTexture(uint textureId) => _groups.Forget(textureId);

    /// <summary>Releases pools, pipelines, geometry buffers, and native bind groups.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Objects are released in reverse order of dependency: pipelines come before the shared
        // texture layout they were built against.
        _disposed = true;
        _backdrop?.Dispose();
        _layerText?.Dispose();
        _layerSprites?.Dispose();
        _text?.Dispose();
        _sprites.Dispose();
        _geometry.Dispose();
        _groups.Dispose();
        TextureLayout.Dispose();
    }

    private static void RequireTriangles(ReadOnlySpan<ushort> indices)
    {
        if (indices.Length % 3 != 0)
        {
            throw new ArgumentException("The index count must be a multiple of three.", nameof(indices));
        }
    }

    /// <summary>Writes the signed-distance drawing parameters after the projection, in the order the
    /// shader reads them.</summary>
    private static void WriteTextParameters(Span<float> push, in SdfTextParams parameters)
    {
        push[0] = parameters.PxRange;
        push[1] = parameters.Dissolve;
        push[2] = parameters.DissolveSeed;
        // Padding that closes the first four-float group, so the outline colour starts on a
        // 16-byte boundary.
        push[3] = 0;
        // Colour bytes are scaled to 0..1; for example, 255 becomes 1.0 and 128 becomes about
        // 0.502.
        push[4] = parameters.OutlineColor.R / 255f;
        push[5] = parameters.OutlineColor.G / 255f;
        push[6] = parameters.OutlineColor.B / 255f;
        push[7] = parameters.OutlineWidth;
        push[8] = parameters.GlowColor.R / 255f;
        push[9] = parameters.GlowColor.G / 255f;
        push[10] = parameters.GlowColor.B / 255f;
        push[11] = parameters.GlowIntensity;
        push[12] = parameters.GlowWidth;
    }

    private void BindTexture(IRhiRenderPassEncoder pass, TextureHandle texture)
    {
        var binding = _textures.Resolve(texture);
        // Bind groups are cached by texture id, so a texture whose view changes must be forgotten
        // first, or the old group stays bound.
        pass.SetBindGroup(0, _groups.Get(binding.Id, binding.View, binding.Sampler));
    }

    private void PushProjection(IRhiRenderPassEncoder pass)
    {
        Span<float> projection = [_projectionWidth, -_projectionHeight];
        pass.SetPushData(MemoryMarshal.AsBytes(projection));
    }

    private void Append(
        IRhiRenderPassEncoder pass, ReadOnlySpan<Vertex2D> vertices, ReadOnlySpan<ushort> indices)
    {
        // Each draw gets its own region of the shared ring; baseVertex moves its 16-bit indices so
        // they stay local to the draw, which keeps a frame's total vertices past 65535 within
        // range.
        _geometry.Append(_frame, vertices, indices, out var baseVertex, out var firstIndex);
        // Buffers are bound again for every draw because another pass may have changed the
        // encoder's bindings in between.
        pass.SetVertexBuffer(0, _geometry.VertexBuffer(_frame));
        pass.SetIndexBuffer(_geometry.IndexBuffer(_frame), RhiIndexFormat.Uint16);
        pass.DrawIndexed(
            indexCount: indices.Length, instanceCount: 1, firstIndex: firstIndex, baseVertex: baseVertex);
    }
}
