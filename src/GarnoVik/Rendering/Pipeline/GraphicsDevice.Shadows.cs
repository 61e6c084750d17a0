using System.Runtime.InteropServices;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.Mesh3D;
using GarnoVik.Rendering.Rhi;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// The graphics device's directional shadow maps: one array texture of cascades that the scene's
/// casters are rendered into, cascade by cascade.
/// </summary>
public sealed partial class GraphicsDevice
{
    /// <summary>
    /// Opens the depth pass of one cascade; false when the cascade or the shadow map is not available.
    /// </summary>
    public bool BeginShadowCascade(int cascade)
    {
        ThrowIfDisposed();
        // Rejected before any pass is closed, so a refused cascade leaves open passes untouched.
        if (cascade < 0 || cascade >= _cascadeCount || _shadowMap is not { } map
            || cascade >= _shadowLayers.Length || _shadowPipelines is null) return false;
        ClosePass();
        CloseScenePass();
        // Only one depth pass may be open; closing the scene and shadow passes keeps encoders from
        // overlapping.
        CloseShadowPass();
        OpenShadowCascade(cascade, map, resume: false);
        // Marks that at least one cascade was drawn this frame, which lets the lighting state
        // treat shadows as ready.
        _shadowsDrawn = true;
        return true;
    }

    private void OpenShadowCascade(int cascade, IRhiTexture map, bool resume)
    {
        _shadowCascade = cascade;
        // The cascade's light rotation is kept with the pass because the shadow push block uses it
        // for the terrain camera offset.
        OpenShadowLayer(_shadowLayers[cascade], map.Width, $"cascade{cascade}", _cascadeLightRotations[cascade],
            resume);
    }

    /// <summary>
    /// Begins a depth-only pass into one layer of a shadow map, cleared unless <paramref name="resume"/>.
    /// </summary>
    private void OpenShadowLayer(IRhiTextureView layer, int size, string label, Matrix3f rotation, bool resume)
    {
        _shadowPass = Encoder().BeginRenderPass(new RhiRenderPassDescriptor(
            Array.Empty<RhiColorAttachment>(),
            new RhiDepthAttachment(layer, resume ? RhiLoadOp.Load : RhiLoadOp.Clear, RhiStoreOp.Store, 1f, false),
            _profiler.Time(RenderStage.Shadows, "shadow-maps"),
            null,
            label));
        _shadowPass.SetViewport(0f, 0f, size, size, 0f, 1f);
        _shadowPass.SetScissor(0, 0, size, size);
        _shadowLayer = layer;
        _shadowLayerSize = size;
        _shadowLayerLabel = label;
        _shadowRotation = rotation;
    }

    /// <summary>Closes the open cascade's pass and seals the encoder.</summary>
    public void EndShadowCascade()
    {
        ThrowIfDisposed();
        CloseShadowPass();
        // Sealing the encoder after each cascade submits its recorded work under this label.
        SealEncoder("frame.cascade");
    }

    /// <summary>True while a shadow cascade's pass is open.</summary>
    private bool DrawingShadow => _shadowPass is not null;

    /// <summary>
    /// One draw into the open shadow pass, whole or range by range.
    /// </summary>
    /// <remarks>
    /// Only draws without blending cast; the alpha reference selects the cache's pipeline.
    /// </remarks>
    private void DrawShadow(in Mesh3D.MeshDrawCall call, ReadOnlySpan<MeshDrawRange> ranges,
        in Matrix4f modelView, BlendMode blend)
    {
        // Blended draws cast no shadow, and nothing happens without an open shadow pass and a
        // pipeline cache.
        if (blend != BlendMode.None || _shadowPass is not { } pass || _shadowPipelines is not { } cache) return;
        Span<float> push = stackalloc float[24];
        WriteShadowPush(push, in modelView);
        // The alpha reference picks the pipeline, so alpha-tested casters cut their shape into the
        // depth.
        IRhiRenderPipeline shadow = cache.ForAlphaReference(_alphaReference);
        if (ranges.IsEmpty) _meshes.Draw(pass, shadow, call, MemoryMarshal.AsBytes(push),
            _frameCounter);
        else _meshes.DrawRanges(pass, shadow, call, ranges, MemoryMarshal.AsBytes(push),
            _frameCounter);
    }

    /// <summary>
    /// Packs the shadow draw's push block: projection times modelview, the detail fade and the pose blend.
    /// </summary>
    private void WriteShadowPush(Span<float> push, in Matrix4f modelView)
    {
        // Cleared first so that without an active detail fade floats 16 to 22 are zero rather than
        // stale stack data.
        push.Clear();
        (_projection * modelView).CopyColumnMajorTo(push[..16]);
        if (_detailFade.Active)
        {
            // The transpose of the cascade's rotation is passed as the previous rotation for the
            // terrain offset.
            Matrix3f previousRotation = _shadowRotation.Transposed();
            Vector3f cameraOffset =
                GarnoVik.Rendering.Mesh3D.GBufferPushBlock.TerrainCameraOffset(in modelView, in previousRotation);
            push[16] = _detailFade.Scale;
            push[17] = _detailFade.Offset;
            push[18] = _detailFade.Slope;
            push[19] = _detailFade.Mode;
            push[20] = cameraOffset.X;
            push[21] = cameraOffset.Y;
            push[22] = cameraOffset.Z;
        }
        push[23] = _poseBlend;
    }

    /// <summary>
    /// Allocates (or reuses) the depth array and its per-cascade attachment views and cache.
    /// </summary>
    private void EnsureShadowMap(int resolution, int cascades)
    {
        // The texture always has four layers, however many cascades are asked for.
        const int shadowLayerCount = 4;
        resolution = Math.Max(1, resolution);
        // Reused only at the same resolution and with enough layers; a resolution of 0 or less is
        // treated as 1.
        if (_shadowMap is { } existing && existing.Width == resolution && existing.DepthOrArrayLayers >= cascades)
            return;
        // Old textures are retired, not disposed, since frames in flight may still sample them.
        ReleaseShadowMap(retire: true);
        _shadowMap = _device.CreateTexture(new RhiTextureDescriptor(resolution, resolution,
            RhiTextureFormat.Depth32Float, RhiTextureUsage.RenderAttachment | RhiTextureUsage.Sampled,
            shadowLayerCount, MipLevelCount: 1, SampleCount: 1, RhiTextureViewDimension.D2, "shadow-map"));
        _shadowArray = _shadowMap.CreateView(new RhiTextureViewDescriptor(
            Dimension: RhiTextureViewDimension.D2Array, BaseArrayLayer: 0,
            ArrayLayerCount: shadowLayerCount, Label: "shadow-map.array"));
        _shadowLayers = new IRhiTextureView[shadowLayerCount];
        for (int i = 0; i < _shadowLayers.Length; i++)
            _shadowLayers[i] = _shadowMap.CreateView(new RhiTextureViewDescriptor(
                BaseArrayLayer: i, ArrayLayerCount: 1, Label: $"shadow-map.{i}"));
        // The pipeline cache does not depend on size, so it survives a map rebuild.
        _shadowPipelines ??= new ShadowPipelineCache(_device, _materialLayout, RhiTextureFormat.Depth32Float);
        // The lighting pass is rebound because the old array view has just been retired.
        _shading?.BindShadowMap(_shadowArray);
    }

    /// <summary>Fills in the shadow state the lighting pass reads (everything else is in the base).</summary>
    private DeferredLightingState WithShadows(in DeferredLightingState state) => state with
    {
        CascadeCount = _cascadeCount,
        ShadowsReady = _cascadeCount > 0 && _shadowsDrawn,
        DepthBias = _shadowSettings.DepthBias,
        NormalBias = _shadowSettings.NormalBias,
        ShadowTexelSize = _shadowMap is { } map ? 1f / map.Width : 0f,
        ShadowFilterRadius = _shadowSettings.FilterRadius,
        ContactShadowReach = _shadowSettings.ContactReach
    };

    private ReadOnlySpan<float> CascadeSplits => _cascadeSplits.AsSpan(0, _cascadeCount);

    private ReadOnlySpan<Matrix4f> CascadeMatrices => _cascadeMatrices.AsSpan(0, _cascadeCount);

    private void CloseShadowPass()
    {
        if (_shadowPass is null) return;
        _shadowPass.EndPass();
        _shadowPass.Dispose();
        _shadowPass = null;
    }

    /// <summary>
    /// Puts the live shadow textures on the deferred delete list (or disposes them outright
    /// at teardown, when nothing is in flight to outlive).
    /// </summary>
    private void ReleaseShadowMap(bool retire)
    {
        // Layer views come first and the texture last, so views are released before the texture
        // they were made from.
        IDisposable?[] owned = [.. _shadowLayers, _shadowArray, _shadowMap];
        foreach (IDisposable? resource in owned)
            if (resource is not null)
            {
                if (retire) _retired.Retire(resource);
                else resource.Dispose();
            }
        _shadowLayers = Array.Empty<IRhiTextureView>();
        _shadowArray = null;
        _shadowMap = null;
    }

    private void DisposeShadows()
    {
        DisposeLampMaps();
        _shadowPass?.Dispose();
        _shadowPass = null;
        ReleaseShadowMap(retire: false);
        _shadowPipelines?.Dispose();
        _shadowPipelines = null;
    }
}
