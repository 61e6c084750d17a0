using System;
using System.Collections.Generic;
using GarnoVik.Core.Diagnostics;
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Resources;
using GarnoVik.Engine.Tasks;
using GarnoVik.Engine.Titles;
using GarnoVik.Game.Ai;
using GarnoVik.Game.Player;
using GarnoVik.Game.World;
using GarnoVik.Rendering;
using GarnoVik.Game.World.Particles;

namespace GarnoVik.Presentation;

/// <summary>
/// Inputs for building terrain. DerivedDetail holds one entry per detail layer, and any entry may
/// be null where no derived data exists. DetailMaps is null for colour-only terrain.
/// </summary>
public readonly record struct TerrainPresentationRequest(
    IGraphicsDevice Device,
    TerrainSurface Surface,
    IGarnoVikLogger Logger,
    MaterialDetailPack? DetailMaps,
    IReadOnlyList<Bgra32[]?> DerivedDetail);
/// <summary>
/// LevelRoot and Resources are both nullable, so a ground presenter must still build with neither a
/// level nor resources loaded.
/// </summary>
public readonly record struct GroundPresentationRequest(
    IGraphicsDevice Device,
    GameTask? LevelRoot,
    ResourceRegistry? Resources,
    IGarnoVikLogger Logger);
/// <summary>
/// Title/level environment-atmosphere read — the thin visual-presentation port
/// (<see cref="SceneAtmosphere"/> is pure presentation; the game presenter reaches it only
/// through these). Every read defaults to null, so only a presenter carrying real mission data
/// overrides.
/// </summary>
public interface ITitlePresentationProvider
{
    /// <summary>
    /// The presenter set the game side registers its presenters into (no direct game presenter
    /// references). Null = presenter-less configuration — every consumer no-ops.
    /// </summary>
    PresenterRegistry Presenters { get; }

    /// <summary>
    /// The live atmosphere rebuilt from the level's data, or null → the bundled path.
    /// </summary>
    SceneAtmosphere? ReadAtmosphere(GameTask levelRoot) => null;

    /// <summary>
    /// The live object/world-sprite lighting rig for the level, or null → presenter default.
    /// </summary>
    ObjectShading? ReadObjectShading(GameTask levelRoot) => null;

    /// <summary>
    /// The mission's live far-off-vehicle LOD policy, or null when none is available.
    /// </summary>
    Rendering.ModelLodPolicy? ReadModelLod(GameTask? levelRoot,
        ResourceRegistry? resources, IServiceCatalog? services = null) => null;

    /// <summary>
    /// The mission's live deferred-lighting composite params. Null → the defaults.
    /// </summary>
    DeferredLighting? ReadDeferredLighting(GameTask? levelRoot) => null;
}

/// <summary>
/// Filters for one world draw call. The all-default value draws everything with no culling by size
/// or occlusion. MinimumRadius drops placements smaller than that radius, and zero keeps all of
/// them.
/// </summary>
public readonly record struct WorldDrawOptions(
    float MinimumRadius = 0,
    bool OcclusionCulling = false,
    bool RotorsOnly = false,
    bool GlassOnly = false,
    bool FromEye = false,
    bool BlendedOnly = false);
/// <summary>
/// Per-mission presentation state for one world scene. Implementations build their instance
/// buffers / registry array lazily, so callers may push state every frame cheaply — rebuilding
/// only when <see cref="Draw"/> detects a new scene. Owned by the title effect pass; one per play
/// state so GPU buffers are released when the world unloads.
/// </summary>
public interface IWorldPresenter : IDisposable
{
    /// <summary>
    /// Counts reported by the most recent Draw call, for diagnostics. These four counters are reset
    /// and refilled on each call, so a value read mid-frame describes the previous draw.
    /// </summary>
    int LastDrawCount { get; }
    int LastTriangleCount { get; }
    int LastLightmappedCount { get; }
    int LastOccludedCount { get; }
    /// <summary>Reload every material texture from the resource overlays. Default no-op;
    /// implementations that cache resolved textures override.</summary>
    void ReloadTextures() { }

    /// <summary>Damaged-texture face-group blend. Default false; implementations that don't
    /// support it ignore it.</summary>
    bool FaceGroupBlending { get => false; set { } }
    /// <summary>The shared material library — set by the host.</summary>
    MaterialLibrary Materials { get; set; }
    /// <summary>Mission lighting rig — the host sets it per mission.</summary>
    ObjectShading Shading { get; set; }
    /// <summary>Far-off-vehicle LOD policy — the host sets it per mission.</summary>
    Presentation.Rendering.ModelLodPolicy Lod { get; set; }
    /// <summary>
    /// Every registry and table below is pushed in by the host per mission. The presenter reads
    /// them but does not own them, so they must not be disposed here.
    /// </summary>
    RotatingObjectRegistry RotatingObjects { get; set; }   // host-set spins
    MaterialDetailPack? DetailMaps { get; set; }           // shared detail maps (null = colour-only)
    Presentation.Rendering.TextureDecodeCache? Decoded { get; set; } // shared single-decode cache
    LampDetector.Lamps Lamps { get; set; }
    /// <summary>Per-mission lamp emitter set + live global on/off.</summary>
    LampSwitchboard Switchboard { get; set; }
    /// <summary>Shared door registry.</summary>
    DoorRegistry Doors { get; set; }
    /// <summary>Shared elevator registry for player-triggered cab rides.</summary>
    ElevatorRegistry? Elevators { get; set; }
    /// <summary>Shared escape-alarm speaker registry.</summary>
    AlarmSpeakerRegistry? AlarmSpeakers { get; set; }
    DestructibleObjectRegistry Destructibles { get; set; }
    SecurityCameraRegistry SecurityCameras { get; set; }
    /// <summary>
    /// Each of these editor mirrors may be null, and a null mirror means the presenter applies no
    /// override from that table.
    /// </summary>
    IPlacementSpin Spins { get; set; }      // editor spin-table mirror; null = none
    IPlacementMotion Motions { get; set; }  // editor motion-table mirror; null = none
    IPlacementDestruction Destruction { get; set; }  // editor destruction-table mirror; null = none
    IPlacementVisibility Visibility { get; set; }    // editor visibility-table mirror; null = none
    IPlacementVariant Variants { get; set; }         // editor model-variant mirror; null = none
    GenericPickupRegistry GenericPickups { get; set; }   // per-level Generic pickups; null = none
    WorldInteractionRegistry Interactions { get; set; }  // scripted world interactions; null = none
    CutsceneRuntime Cutscenes { get; set; }              // cutscene player; null = none
    /// <summary>
    /// Call once per frame before any Draw. The tickFraction is the interpolation point between
    /// simulation ticks, and smooth selects whether moving placements are blended toward it or
    /// snapped.
    /// </summary>
    void BeginFrame(float tickFraction, bool smooth);
    /// <summary>
    /// The options narrow which placements this call emits, so a frame may call Draw several times
    /// on the same scene with different filters. Because the presenter rebuilds its buffers only
    /// when the scene changes, repeated calls with one scene stay cheap.
    /// </summary>
    void Draw(
        WorldScene scene,
        in Camera3D camera,
        in Matrix4f projection,
        in WorldDrawOptions options);
    /// <summary>
    /// Issue occlusion queries from the given eye so that a later Draw with OcclusionCulling set
    /// has results to consult.
    /// </summary>
    void IssueOcclusionQueries(in Camera3D camera);
    /// <summary>Highlight one placement with an edge outline in the given colour. Returns false
    /// when the placement can't be drawn.</summary>
    bool DrawOutline(WorldScene scene, Camera3D camera, int placementIndex, Bgra32 colour, float radius, bool throughWalls);
    /// <summary>
    /// The active pose of every spawned moving placement.
    /// </summary>
    PlacementPose DrawPoses { get; }
    /// <summary>The live moving placements this presenter drives.</summary>
    IReadOnlyCollection<WorldPlacement> Movers { get; }
    /// <summary>Make one placement's appearance resident. True once the appearance is resident;
    /// false when the placement is gone or has no resourced asset.</summary>
    bool MakeResident(WorldScene scene, int index);
    /// <summary>Apply a loaded baked-lightmap atlas, optionally discarding the retail lightmaps.</summary>
    void SetBakedLightmaps(Game.World.BakedLightmaps baked, bool discardRetail);

    /// <summary>
    /// Capture the surface cache for the scene and resolve it into surface-card instances.
    /// <c>cardResolution</c>: the card resolution to use. Returns the capture + its instances, or
    /// null when none is available.
    /// </summary>
    (Presentation.Lighting.SurfaceCacheCapture.Result Capture, Presentation.Lighting.SurfaceCacheInstances Instances)?
        CaptureSurfaceCache(WorldScene scene, float cardResolution);
    /// <summary>
    /// Appends human-readable diagnostic lines to the caller's collection. It does not clear the
    /// collection first.
    /// </summary>
    void Describe(ICollection<string> into);
}
/// <summary>
/// Resources may be null, and a world presenter then has no overlays to resolve textures from.
/// </summary>
public readonly record struct WorldPresentationRequest(
    IGraphicsDevice Device,
    ResourceRegistry? Resources,
    IGarnoVikLogger Logger);
/// <summary>
/// Draws the characters from the given eye. The player's own body has a separate pass that does
/// nothing by default, so first-person setups that never draw it need no override.
/// </summary>
public interface ICharacterPresenter
{
    void Draw(in Camera3D camera, in Matrix4f projection);
    void DrawPlayerBody(in Camera3D camera, in Matrix4f projection) { }
}
public interface ITitleWorldModelPresenter
{
    /// <summary>Far-vehicle LOD policy; default none.</summary>
    Presentation.Rendering.ModelLodPolicy Lod { get => null; set { } }
    /// <summary>
    /// Held LOD bias, for a view such as a zoomed one that should keep detail. It defaults to false
    /// and the setter ignores the value.
    /// </summary>
    bool LodBiasHeld { get => false; set { } }

    /// <summary>
    /// The main title-world pass. The other passes on this interface are ordered after it. The
    /// blend parameter fades the pass, where 1 is fully opaque.
    /// </summary>
    void DrawWorld(
        IReadOnlyList<TitleWorldModel> models,
        in Camera3D camera,
        in Matrix4f projection,
        float blend = 1f);
    /// <summary>Outline the marked contacts; the marks map carries each placement's marker
    /// colour.</summary>
    void DrawWorldOutlines(IReadOnlyList<TitleWorldModel> models,
        IReadOnlyDictionary<object, BinocularMarkerColor> marked,
        in Camera3D camera, float radiusPixels, float blend = 1f) { }
    /// <summary>The ambient world-sprite pass.</summary>
    void DrawWorldSprites(IReadOnlyList<TitleWorldSprite> sprites,
        in Camera3D camera, in Matrix4f projection) { }
    /// <summary>The world-particle pass. No-op by default.</summary>
    void DrawParticles(GarnoVik.Game.World.Particles.Particle2DModule particles, in Camera3D camera, in Matrix4f projection, float blend) { }
    /// <summary>The explosion passes, drawn after <see cref="DrawWorld"/>. No-op by default.</summary>
    void DrawExplosions(IExplosionScene explosions,
        in Camera3D camera, in Matrix4f projection, float blend) { }
    /// <summary>The world muzzle-flare pass, drawn after the world. No-op by default.</summary>
    void DrawWorldMuzzleFlashes(in Camera3D camera, in Matrix4f projection) { }
    /// <summary>The ground decal pass, drawn after the world. No-op by default.</summary>
    void DrawGroundDecals(IReadOnlyList<TitleGroundDecal> decals, in Camera3D camera, in Matrix4f projection) { }
}
/// <summary>
/// The weapon shown in first person. It owns GPU resources, so dispose it when the mission unloads.
/// </summary>
public interface IHeldWeaponPresenter : IDisposable
{
    /// <summary>
    /// Stays false until Load succeeds. Draw must not be called before then.
    /// </summary>
    bool IsReady { get; }
    /// <summary>Shared material library.</summary>
    MaterialLibrary? Materials { get; set; }
    /// <summary>
    /// An optional fixed-function sun used to light the weapon, which may be null.
    /// </summary>
    FixedFunctionSun? Sun { get; set; }
    /// <summary>
    /// Loads the named gun model from the mission. Returns false when it can't be loaded, and
    /// IsReady then stays false.
    /// </summary>
    bool Load(LoadedMission mission, string gunModel);

    /// <summary>The weapon model's muzzle centre in metres, or null when unknown. Default null.</summary>
    Vector3f? MuzzleMetres => null;

    /// <summary>Draw the loaded weapon model anchored at a bone attachment.
    /// <paramref name="firedThisTick"/> + <paramref name="shotSequence"/> drive the fire motion.
    /// <paramref name="parts"/> selects which parts are drawn; the optional
    /// <paramref name="magazineAttachment"/> / <paramref name="movingPartAttachment"/> place the
    /// split parts (default = the body attachment).</summary>
    void Draw(BoneAttachment attachment, in Camera3D camera, in Matrix4f projection,
        bool firedThisTick, int shotSequence, WeaponDrawParts parts = WeaponDrawParts.All,
        BoneAttachment? magazineAttachment = null, BoneAttachment? movingPartAttachment = null);
}
