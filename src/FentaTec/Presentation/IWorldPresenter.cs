using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Presentation.Lighting;
using FentaTec.Presentation.Rendering;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>A caster's bounding sphere: its centre and radius.</summary>
public readonly record struct WorldCasterBounds(Vector3d Centre, double Radius);

/// <summary>
/// World render over the shared static scene graph using the fixed-function world shader or the shader-model
/// entry the active render path selects. Output is indistinguishable between them;
/// shader-model is the interim path toward engine SceneDiffuse.fx.
/// </summary>
public interface IWorldPresenter : IDisposable
{
    /// <summary>
    /// Placements submitted by the last Draw frame; read after Draw, since BeginFrame does not
    /// reset it.
    /// </summary>
    int LastDrawCount { get; }

    /// <summary>
    /// Triangles submitted in the last Draw frame, counted alongside LastDrawCount.
    /// </summary>
    int LastTriangleCount { get; }

    /// Visible placements the rig lit the lightmapped way in the last <see cref="Draw"/> frame.
    int LastLightmappedCount { get; }

    /// <summary>
    /// Placements skipped in the last Draw frame because their occlusion query reported them
    /// hidden.
    /// </summary>
    int LastOccludedCount { get; }

    /// <summary>
    /// Material table the world draw resolves against; null leaves materials unresolved.
    /// </summary>
    MaterialLibrary? Materials { get; set; }

    /// <summary>
    /// Per-object shading the rig applies; null where none is wired.
    /// </summary>
    ObjectShading Shading { get; set; }

    /// <summary>
    /// Level-of-detail policy for placement meshes; unlike the title world's, this one is never
    /// null.
    /// </summary>
    ModelLodPolicy Lod { get; set; }

    /// <summary>
    /// Detail map pack layered over base materials; null draws without detail maps.
    /// </summary>
    MaterialDetailPack? DetailMaps { get; set; }

    /// <summary>
    /// Shared decoded-texture cache; assigning a new one is best followed by ReloadTextures so
    /// nothing keeps textures decoded against the old cache.
    /// </summary>
    TextureDecodeCache Decoded { get; set; }

    /// <summary>
    /// Detected lamp set; null where the level has no lamps.
    /// </summary>
    LampDetector.Lamps Lamps { get; set; }

    /// <summary>Live-lamp control; null where no lamps are wired.</summary>
    FentaTec.Game.World.LampSwitchboard? Switchboard { get; set; }

    /// <summary>
    /// Per-placement object state; null where no objects are wired.
    /// </summary>
    IPlacementObjects? Objects { get; set; }

    /// <summary>Spinning level pieces (ceiling fans); null where none.</summary>
    IPlacementSpin? Spins { get; set; }

    /// <summary>Level pieces in motion (the ship's liftable enter section); null where none.</summary>
    IPlacementMotion? Motions { get; set; }

    /// <summary>Level pieces that break apart in view (vaporised mine chains); null in the title world.</summary>
    IPlacementDestruction? Destruction { get; set; }

    /// <summary>Per-placement presence; null where the whole scene is one presence.</summary>
    IPlacementPresence? Presence { get; set; }

    /// <summary>Per-placement "Show Distant Objects" gate; null where everything shows.</summary>
    IPlacementVisibility? Visibility { get; set; }

    /// <summary>Per-placement model variant; null where one gate per placement holds.</summary>
    IPlacementVariant? Variants { get; set; }

    /// <summary>
    /// The default implementation ignores writes and always reads false, so a presenter that does
    /// not override it never blends face groups.
    /// </summary>
    bool FaceGroupBlending { get => false; set { } }

    /// <summary>
    /// Whether to gather the world drawable's luminous flares for the caller this frame;
    /// the title world wires its own flare path and leaves it off. See <see cref="DrawnGlows"/>.
    /// </summary>
    bool CollectGlows { get => false; set { } }

    /// <summary>The flares the last <see cref="Draw"/> presented, only while <see cref="CollectGlows"/>.</summary>
    IReadOnlyList<WorldGlow> DrawnGlows => Array.Empty<WorldGlow>();

    /// <summary>Drop and reload every cached model, texture, decal and frozen level mesh against the current renderer.</summary>
    void ReloadTextures() { }

    /// <summary>
    /// Appends the bounds of static casters that changed since the last take; the default returns
    /// true with nothing appended, so a caller that treats true as "rebuild everything" stays
    /// correct.
    /// </summary>
    bool TakeStaticCasterChanges(WorldScene scene, List<WorldCasterBounds> changes) => true;

    /// <summary>
    /// Appends the bounds of moving casters for this frame; the default adds none, so the list is
    /// not cleared here and the caller clears it between frames.
    /// </summary>
    void CollectMovableCasters(WorldScene scene, List<WorldCasterBounds> casters) { }

    /// <summary>
    /// Called before Draw each frame; tickFraction is the interpolation fraction between simulation
    /// ticks, and smooth selects whether poses interpolate with it.
    /// </summary>
    void BeginFrame(float tickFraction, bool smooth);

    /// <summary>
    /// Renders the scene and refreshes every Last* counter and DrawPoses for this frame.
    /// </summary>
    void Draw(WorldScene scene, in Camera3D camera, in Matrix4f projection, in WorldDrawOptions options);

    /// <summary>
    /// Issues occlusion queries after Draw, so their results feed LastOccludedCount on a later
    /// frame rather than the current one.
    /// </summary>
    void IssueOcclusionQueries(in Camera3D camera);

    /// Every placement's interpolated pose, the table the cycling outline syncs against.
    PlacementPose DrawPoses { get; }

    /// The lamp placements drawn emitter-on.
    IReadOnlyCollection<WorldPlacement> Movers { get; }

    /// Build the resident form of one placement's model; true once it is resident.
    bool MakeResident(WorldScene scene, int index);

    /// Swap the presented lightmaps to a baked set (polish.md); on destroy, drop the retail ambient library entirely.
    void SetBakedLightmaps(BakedLightmaps baked, bool discardRetail);

    /// Render surface cache card atlases from this presenter's live model records (miss-only internally).
    (SurfaceCacheCapture.Result Report, SurfaceCacheInstances Instances)? CaptureSurfaceCache(WorldScene scene, float cardResolution);

    /// Put the presenter's live vitals for the HUD into "into" (a diagnostics region); empty when the device has none.
    void Describe(ICollection<string> into);

    /// <summary>
    /// Draw the level's static placements' silhouettes in one solid colour, for the design
    /// overlay: over the frame (dim, depth-tested) or in front of every surface. False while
    /// the scene's static batches are not resident, or nothing drew.
    /// </summary>
    bool DrawOutline(WorldScene scene, Camera3D camera, int placementIndex,
        FentaTec.Core.Graphics.Bgra32 colour, float radius, bool throughWalls);
}
