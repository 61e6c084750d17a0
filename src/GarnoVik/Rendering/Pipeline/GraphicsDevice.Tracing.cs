using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Rendering.Pipeline.RayTracing;

namespace GarnoVik.Rendering.Pipeline;

/// <summary>
/// The graphics device's side of the traced world: readiness, admission, and the meshes, casters and
/// textures handed to it.
/// </summary>
public sealed partial class GraphicsDevice
{
    /// <summary>The device's traced world, or null when the adapter could not run one.</summary>
    private ITracedWorld? TracedWorld => _tracedWorld;

    /// <summary>
    /// True when there is no traced world, or when it is ready.
    /// </summary>
    public bool WorldTraceReady => TracedWorld is not { IsWorldReady: false };

    /// <summary>
    /// Likewise true with no traced world.
    /// </summary>
    public bool WorldTraceSettled => TracedWorld is not { IsWorldSettled: false };

    public void SetTraceAdmission(bool unlimited) => TracedWorld?.SetUnlimitedAdmission(unlimited);

    public void SetTracePaused(bool paused) => _tracePaused = paused;

    /// <summary>
    /// Whether shadow casters can be admitted: a traced world exists and tracing is not paused.
    /// </summary>
    public bool AcceptsShadowCasters =>
        TracedWorld is not null && !_tracePaused;

    public string DescribeMemory() => FormattableString.Invariant($"Graphics device: {_textures.Count} texture(s), {_materials.Count} material group(s).\n")
        + _device.DescribeMemory();

    public void TrimMemory() => _device.TrimMemory();

    /// <inheritdoc/>
    /// <remarks>
    /// True when the sun shadow is on, its source is traced, the sun is lit, and the world's
    /// acceleration structure is ready.
    /// </remarks>
    public bool SunShadowTraced => WillTraceSun();

    /// <inheritdoc/>
    public void ReleaseWorld()
    {
        // A release is only pending when a traced world exists; sky irradiance is forgotten either
        // way until a new readback arrives.
        _worldReleasePending = TracedWorld is not null;
        _skyIrradianceKnown = false;
    }

    /// <summary>
    /// Offers one world caster to the traced world while a depth pass is capturing and tracing is not paused.
    /// </summary>
    public void SubmitShadowCaster(MeshHandle mesh, in Matrix4f modelView, int indexCount)
    {
        ThrowIfDisposed();
        // Casters are taken only while capturing the depth scene pass, with tracing running.
        if (TracedWorld is not { } tracedWorld || _tracePaused || !_capturing || CurrentPass != ScenePass.Depth) return;
        tracedWorld.ObserveCaster(mesh.Id, Traced(Resolve(mesh)),
            TracedWorldTransform.From(modelView, _viewToWorld, _cameraPosition), indexCount);
    }

    /// <summary>
    /// Offers one textured mesh range to the traced world's staging, with its diffuse texture and material.
    /// </summary>
    public void SubmitTracedMesh(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView,
        TextureHandle diffuse, bool firstPersonOnly = false, SurfaceMaterial? material = null)
    {
        ThrowIfDisposed();
        ObserveForTracing(mesh, in modelView, diffuse, indexOffset, indexCount,
            material ?? SurfaceMaterial.Default, firstPersonOnly);
    }

    /// <summary>
    /// Whether the sun's shadow term is traced this frame: the sun shadow is on, traced and lit, and the
    /// traced world's structure is built.
    /// </summary>
    private bool WillTraceSun()
    {
        if (!_shadowSettings.Enabled || !_shadowSettings.TracedSun || !_shadowSettings.SunLit) return false;
        // Besides the three settings, the world must be ready and already hold a scene.
        return TracedWorld is { IsWorldReady: true, WorldScene: not null };
    }

    /// <summary>
    /// Forwards a decoded texture to the traced world. A no-op where this adapter could not trace.
    /// </summary>
    private void ObserveTexture(TextureHandle texture, in TextureDescription description,
        ReadOnlySpan<Bgra32> pixels)
    {
        TracedWorld?.ObserveTexture(texture.Id, pixels, description.Width, description.Height);
    }
}
