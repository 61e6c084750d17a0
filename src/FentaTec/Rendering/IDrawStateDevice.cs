using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;

namespace FentaTec.Rendering;

/// <summary>
/// The forward mesh pass's per-draw fixed-function state (the cab's <c>mStencilTest</c> /
/// <c>mStencilOp</c> / culling, DisplayAPI.cpp) and the projection it reads. Consumed with
/// <see cref="IMeshDevice.DrawMesh"/>; deliberately a separate interface because gameplay
/// meshes set no state at all — the original engine smashes the cab's because its cooperative
/// loop leaked them, and a state-per-draw pipeline cannot reproduce that.
/// </summary>
public interface IDrawStateDevice
{
    /// <summary>
    /// Midpoint of the byte range; the reference value SetAlphaReference takes when no other is
    /// set.
    /// </summary>
    public const byte DefaultAlphaReference = 128;

    /// <summary>Depth test/write for subsequent mesh draws. <see cref="DepthState.Normal"/>
    /// is the default and never writes, so a translucent surface only depth-tests solids.</summary>
    void SetDepthState(DepthState state);

    /// <summary>Fixed-function triangle culling for subsequent mesh draws, keyed by each
    /// quad's own flipping flag in the cab. The default culls back faces — which also bounds
    /// the first-person occlusion to genuine solid volume, because the front wall (quad 0,
    /// whose front faces away) is entirely <see cref="CullMode.CounterClockwise"/>.</summary>
    void SetCullMode(CullMode mode);

    /// <summary>The projection for this frame's mesh geometry.</summary>
    void SetProjection(in Matrix4f projection);

    /// <summary>Tells the backend how to blend the per-vertex detail scalar into the diffuse
    /// fade: <c>present = texel * (detail + scale * (1 - (depth - offset) * slope))</c>, clamped
    /// to the unit range, then a mode-shaped coverage test. We use the standard ramp's
    /// `1 - depthOffset * depth` line with `offset = 1 / scale`: it pins the strongest storage
    /// scalar, 0.25, to exactly 1.0 at the vertical document origin and leaves steeper shared
    /// points unchanged, while still appearing hidden well before the 1.5 scene radius.
    /// `points-tranfade.igo` supplies the opposing factors. The mission's projection stretch
    /// supplies length; the scale stays independent of the user's FOV. `fadeAlpha` also folds the
    /// same factor into the diffuse alpha for additive line/crosshair overlays, whose colour
    /// attenuation is otherwise invisible against a bright backdrop's own glow. Zero never fades,
    /// which is what the sky and every non-detail mesh rely on.</summary>
    void SetDetailFade(float scale, float offset, float slope, bool fadeAlpha);

    /// <summary>
    /// Depth fade applied ONLY to detail-casing geometry and only when nonzero; every other draw
    /// passes 0, which the shader reads as "fade off" and which keeps the sky exempt (it draws at
    /// the far plane). <c>scale</c> and <c>offset</c> form the fade line
    /// <c>1 - (depth - offset) * scale</c>; <c>slope</c> is the same line's depth slope, which
    /// makes the shader detect the detail storage range and take the line exactly as the original
    /// points-tranfade did (FIDELITY.md §F5.5). The unweighted form leaves the diffuse alpha alone.
    /// </summary>
    void SetDetailFadeUnweighted(float scale, float offset, float slope)
        => SetDetailFade(scale, offset, slope, fadeAlpha: false);

    /// <summary>Zeroes the detail fade so later draws present at full weight.</summary>
    void ClearDetailFade();

    /// <summary>The model ambient the fixed-function lighting would add (DispMgr.cpp:1101-1126):
    /// a constant floor carrying the summed colour of UNSHADOWED lamps, clamped to 255, lifting
    /// cold-start geometry off black. Deliberately not a terrain-light-matrix offset — on the
    /// forward path that trips every mesh stage down the fast path and darkens the world, which is
    /// what that seam once did; on the lit path it is composed with the deferred terrain refinement,
    /// which has no fast path to trip.</summary>
    void SetModelAmbient(Vector3f ambient);
    /// <summary>
    /// The ambient last passed to SetModelAmbient.
    /// </summary>
    Vector3f ModelAmbient { get; }

    /// <summary>Flat colour multiply (DispPnts.cpp mdlTack): meshes replacing a control panel's
    /// diffuse texture with a solid colour, so the full-bright diffuse matches the rest of the panel.</summary>
    void SetMaterialOverride(in SurfaceMaterial material);

    /// <summary>Scales the sampled lightmap contribution — the surface studio-illumination switch
    /// of the original engine (DispPnts.cpp conditionally multiplies DIFFUSE by it). 1.0 is normal.</summary>
    void SetLightmapScale(float scale);

    /// <summary>
    /// Marks following draws as first-person geometry until called again.
    /// </summary>
    void SetFirstPersonGeometry(bool firstPerson);

    /// <summary>Declares whether following draws are dynamic actors. Ordinary identities are
    /// per-object temporal history slots; zero means one legacy actor slot.</summary>
    void SetObjectMotion(bool moving, long identity = 0L);

    /// <summary>Selects the camera-independent dither seed (FIDELITY.md §F5.7): vegetation fades
    /// stop polling across leaves as the player steps. Zero keeps the screen-space seed.</summary>
    void SetAlphaHash(float seed);

    /// <summary>
    /// Byte alpha threshold for the coverage test; DefaultAlphaReference is 128.
    /// </summary>
    void SetAlphaReference(byte reference);

    /// <summary>Sets the surface evaluation model. Zero closes the lighting switch, 1.0 is the
    /// fixed-function field term, and 2.0 is the legacy additive detail layer.</summary>
    void SetMaterialDetail(float strength);
    /// <summary>
    /// Gloss for floor surfaces in following draws.
    /// </summary>
    void SetFloorGloss(float gloss);
    /// <summary>
    /// Two blend weights, one for the current pose and one for the previous, for following draws;
    /// ClearPoseInterpolation turns this off.
    /// </summary>
    void SetPoseInterpolation(float currentBlend, float previousBlend);
    void ClearPoseInterpolation();

    /// <summary>
    /// Where distance fog goes: the whole scene (colour blend inside the terrain resolve), retained
    /// for the legacy forward path and its mission-config round trip. The live arrangement applies
    /// black fog over SDSM only in the deferred pass, and the forward fog out here instead (which
    /// <see cref="IGraphicsDevice.SetFog"/> documents), reproducing the original's deferred-versus-forward contrast
    /// (FIDELITY.md §F5.6).
    /// </summary>
    void SetFogTarget(FogTarget target) { }

    /// <summary>
    /// The in-game sun, as the world renderer understands it: the constant floor lifting unlit
    /// geometry off black (the original's model ambient, DispMgr.cpp:1101-1126), and the diffuse
    /// colour of the real directional light the lightmapped terrain bakes. These are deliberately
    /// separate — folding the floor into the light matrix trips the terrain fast path and darkens
    /// the world. The environment pass uses the same colour to shine the sky through overhangs.
    /// </summary>
    void SetSceneSun(Vector3f ambient, Vector3f colour) { }

    /// <summary>Clips draws whose clip-space depth lies outside [0, 1]. Backends without a viewport
    /// depth range drop the draw — that is the clip.</summary>
    void SetDrawClip(in ViewClip? clip) { }

    /// <summary>
    /// Marks that the painted background backdrop has resolved behind the following deferred scene.
    /// D3D9 cannot sample its current depth target inside that same draw, so the SDSM resolve
    /// uses this state to hold the distant backdrop out of the sky-irradiance update.
    /// </summary>
    void SetPaintedSky(bool painted) { }

    /// <summary>Carries the painted backdrop's area coverage into the next deferred resolve:
    /// 1 means the backdrop filled the frustum (the SDSM-1540 1e12 sentinel), 0 means none
    /// of it shows. Backends that resolve SDSM on the GPU read this for the estimate.</summary>
    void SetPaintedSkyWeight(float weight, bool fogged = true) { }
}
