using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// A composite <see cref="IDisplayDevice"/> + <see cref="ITextureDevice"/> +
/// <see cref="IDraw2DDevice"/> + <see cref="IMeshDevice"/> a renderer consumes. Splitting
/// the contract is what lets the texture/sprite upload, the scene-geometry draw, and the
/// frame-resource lifecycle each take the slice they actually need — the boundary both a future
/// Android backend and a 3D backend will implement — while one device implements them all,
/// because a real GPU context does everything every frame.
/// </summary>
public interface IGraphicsDevice : IDisplayDevice, ITextureDevice, IDraw2DDevice, IMeshDevice,
    IDrawStateDevice, ISceneEnvironmentDevice, ISceneLightingDevice, ITracedWorldDevice,
    ICardCaptureDevice, IScenePassDevice, IMeshDrawDevice, IComputeDevice, IGpuTimingDevice, IOcclusionQueryDevice,
    ITemporalDevice, ILatencyDevice, IFrameGenerationDevice, IShadowDevice, IPostPassDevice,
    ITerrainArenaDevice, IDisposable
{
    /// <summary>
    /// Re-uploads the animated mesh's vertex buffer AFTER an immediate draw, so the next animated
    /// draw sees per-vertex mid-frame poses (mission flashes and render worms change the baked vertex
    /// morph rate and phase several times a frame). Stage-batched backends flush at the same
    /// boundary; an immediate backend must reflush here or only the last write of the frame survives.
    /// </summary>
    void UpdateAnimatedMesh(MeshHandle mesh, ReadOnlySpan<Vertex3D> vertices);

    /// <summary>Linear gameplay distance fog, blended into the 2-D planes after scene resolve.</summary>
    void SetFog(in SceneFog fog);
    /// <summary>
    /// The fog last passed to SetFog, read back by callers that need the current gameplay fog.
    /// </summary>
    SceneFog Fog { get; }

    /// <summary>
    /// Object distance fog, applied to the forward mesh passes (characters, corpses, pickups — and
    /// the SDSM bounce/shadow/apply bracket) INSTEAD of <see cref="Fog"/>, which darkens the DEFERRED
    /// terrain resolve. The split is reproduced deliberately from the original engine, whose deferred
    /// fog-to-black multiply was smeared away by EWAX — and on the original that deferred pass existed
    /// for the character bracket alone, with everything else forward-fogged (FIDELITY.md §F5.6). The
    /// split lands when the ranges differ, which tracking them apart from the start guarantees.
    /// </summary>
    void SetObjectFogRange(float nearDepth, float farDepth) { }

    /// <summary>
    /// Pairs a detail texture with a diffuse texture for later mesh draws that sample both.
    /// </summary>
    void SetTextureDetail(TextureHandle diffuse, TextureHandle detail);

    /// <summary>
    /// Per-pixel motion of the resolved scene; TextureHandle.None is how a default member on this
    /// interface names "no texture".
    /// </summary>
    TextureHandle SceneVelocity { get; }

    void BindStorageBuffer(int slot, StorageBufferHandle buffer);

    /// <summary>
    /// Returns a marker for the work recorded so far, so a caller can later tell when that work has
    /// run.
    /// </summary>
    IGpuWorkMarker MarkRecordedWork();

    /// <summary>
    /// Resolves the scene with the given post-process settings; passed by in to avoid copying the
    /// struct.
    /// </summary>
    void ResolveScene(in PostProcessSettings post);

    /// <summary>
    /// Default body does nothing, so backends without the nightlight pipeline need not implement
    /// it.
    /// </summary>
    void SetVertexSun(Vector3f towardsSun) { }

    /// <summary>Non-nightlight pipelines add vertex/unshadowed light colours after materials and
    /// lightmaps; nightlight uses <see cref="SetVertexSun"/> for Phong exponentiation and multiplies
    /// by shadow separately.</summary>
    void SetLightmapModulates(bool modulate) { }

    /// <summary>
    /// Defaults to false: a device must opt in before lamp shadow maps are asked of it.
    /// </summary>
    bool WantsLampShadowMaps => false;

    /// <summary>
    /// Zero slots by default, which goes with LampBounceMapArray returning TextureHandle.None.
    /// </summary>
    int LampBounceMapSlots => 0;

    /// <summary>
    /// TextureHandle.None when the device keeps no bounce maps.
    /// </summary>
    TextureHandle LampBounceMapArray => TextureHandle.None;

    /// <summary>Draws tracer geometry through the plain mesh path, untextured, blended by style.</summary>
    void DrawTracers(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, TracerStyle style, float radiance)
        => DrawMesh(mesh, indexOffset, indexCount, in modelView, TextureHandle.None, TextureHandle.None,
            style == TracerStyle.Retail ? BlendMode.AlphaBlend : BlendMode.Additive);

    /// <summary>
    /// The default bodies here and below draw nothing, so a backend that lacks these looks simply
    /// skips them.
    /// </summary>
    void DrawModePoint(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, in ModePointLook look) { }

    void DrawBlastVolume(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, in BlastVolumeLook look) { }

    void DrawWater(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, TextureHandle cube, in WaterShading shading) { }

    /// <summary>
    /// Empty by default; a caller must treat an empty string as "nothing to report".
    /// </summary>
    string DescribeMemory() => string.Empty;

    /// <summary>
    /// Default does nothing; backends that cache memory override it.
    /// </summary>
    void TrimMemory() { }
}
