using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// Ray-traced world device: draws expected to receive soft sun shadows through the deferred
/// one-sample occlusion ray (TracedWorldResolve). The terrain world mesh qualifies; the cab's
/// depth-test occlusion is a different mechanism and does NOT opt in.
/// </summary>
public interface ITracedWorldDevice
{
    /// <summary>Discards all traced-pass state (acceleration structure + mesh roles).
    /// Terrain meshes die with the engine — no explicit release.</summary>
    void ReleaseWorld();

    /// <summary>
    /// Builds/refreshes a visibility-only ray-tracing instance from an already-submitted or
    /// retained mesh. This deliberately does not colour or resolve it; shadow-floor passes
    /// use it when live emissive geometry must complete the FentaTec-depth map before SDSM.
    /// </summary>
    void SubmitShadowCaster(MeshHandle mesh, in Matrix4f modelView, int indexCount);

    /// <summary>True when at least one shadow-caster instance has built and awaits an ordered
    /// bracket release via <see cref="IScenePassDevice.TracedRelease"/>.</summary>
    bool WorldTraceReady => true;

    /// <summary>True while every queued world ray and backend-specific analysis has retired.
    /// Cached terrain shadow consumers wait for this to avoid ghosting.</summary>
    bool WorldTraceSettled => true;

    /// <summary>Moving-map exact presentation asks for the complete traced generation. Live maps pass false:
    /// the fixed high/low path remains for instantaneous frames. D3D12/D3D11 honour the request;
    /// other backends keep naming their current delivery, and Android's headless test is weaker than Metal.</summary>
    void SetTraceAdmission(bool unlimited) { }

    /// <summary>Pauses or resumes world tracing; devices without tracing ignore it.</summary>
    void SetTracePaused(bool paused) { }

    /// <summary>Submits one declared traced actor with the already-live mesh geometry. D3D12/D3D11
    /// publish immutable per-actor snapshots, while Metal/Vulkan retain the identical engine contract.</summary>
    void SubmitTracedMesh(MeshHandle mesh, int indexOffset, int indexCount, in Matrix4f modelView, TextureHandle diffuse, bool firstPersonOnly = false, SurfaceMaterial? material = null) { }

    /// <summary>Whether caster meshes should still be forwarded to this device while the matching
    /// terrain traced instance is unavailable (mission disabled, or traced lighting off).</summary>
    bool AcceptsShadowCasters => false;
}
