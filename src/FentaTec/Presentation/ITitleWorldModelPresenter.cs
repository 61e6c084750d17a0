using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World.Particles;
using FentaTec.Game.World;
using FentaTec.Presentation.Rendering;

namespace FentaTec.Presentation;

/// <summary>
/// DIDAT model draw path for world-coordinate title entity spawns; the fixed-function or shader-model presenter
/// satisfies it,
/// the active render path picking which. Each model reaches the
/// selected backend resident, and one frame's set draws in a single device-state setup: the same group-by-model
/// submit the level placements and the title hand use. World space throughout, split out of
/// <see cref="ICharacterPresenter"/> because that path poses AI bone-nested models no fixed
/// placement can carry.
/// </summary>
public interface ITitleWorldModelPresenter
{
    /// <summary>
    /// Draws the whole set grouped by model under one device-state setup; blend defaults to 1, the
    /// fully blended value.
    /// </summary>
    void DrawWorld(IReadOnlyList<TitleWorldModel> models, in Camera3D camera, in Matrix4f projection,
        float blend = 1f);

    /// <summary>
    /// The level of detail that backend meshes the placed models at. Distance bias already timesteps the level, and the
    /// tier caches stay device-resident beside the level tier. Wire the active level's policy here so the submit
    /// ladder re-meshes to match; null leaves the presenter meshing one fixed level.
    /// </summary>
    ModelLodPolicy? Lod { get => null; set { } }
    /// <summary>
    /// Whether the distance bias hold is engaged this frame, the binocular Z stance: while held, submit meshes
    /// one tier coarser still instead of timestepping toward the camera, only for tiers already meshed at or
    /// above a floor, with the blend passes forcing the exact class because they hold only that tier's
    /// geometry, until every untouched class parks at its richest
    /// tier the backend has meshed. Present-time choice, no simulation state: held off, timestepping is
    /// exactly as without it.
    /// </summary>
    bool LodBiasHeld { get => false; set { } }

    /// <summary>
    /// Flat-line outline on top of the drawn cache, the retail Z binocular marking: every mesh of each marked source outlines
    /// through the source-face flags while the marked object draws, the id set riding <see cref="BinocularZoomView.Marked"/>.
    /// The height blend lifts exactly as the cache below held it, and an origin off the dome is no draw.
    /// </summary>
    void DrawWorldOutlines(IReadOnlyList<TitleWorldModel> models,
        IReadOnlyDictionary<object, BinocularMarkerColor> marked, in Camera3D camera, float radiusPixels,
        float blend = 1f) { }

    /// Draw the title world's spawned sprites. One batch per frame: depth-tested and depth-writing,
    /// Gouraud per vertex over a scene-ambient floor, ordered by the depth the dome grades against the
    /// same way the level's static batch does (<c>fn_005C2138</c> sorted criterion 1); sunless. Empty set is a no-op.
    void DrawWorldSprites(IReadOnlyList<TitleWorldSprite> sprites, in Camera3D camera, in Matrix4f projection) { }

    /// <summary>
    /// Draws the title world's 2D particles with the same camera and projection as the models; the
    /// default draws nothing.
    /// </summary>
    void DrawParticles(Particle2DModule particles, in Camera3D camera, in Matrix4f projection, float blend) { }

    /// <summary>
    /// Draws the explosion scene with the shared blend; the default draws nothing.
    /// </summary>
    void DrawExplosions(IExplosionScene explosions, in Camera3D camera, in Matrix4f projection, float blend) { }

    /// <summary>
    /// Draws the muzzle flashes of the title world's own weapons; no list is passed because the
    /// presenter keeps them itself.
    /// </summary>
    void DrawWorldMuzzleFlashes(in Camera3D camera, in Matrix4f projection) { }

    /// <summary>
    /// Draws ground decals in world space; the default draws nothing.
    /// </summary>
    void DrawGroundDecals(IReadOnlyList<TitleGroundDecal> decals, in Camera3D camera, in Matrix4f projection) { }
}
