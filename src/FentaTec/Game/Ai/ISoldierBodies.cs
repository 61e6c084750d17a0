using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Tasks;
using FentaTec.Game.Player;
using FentaTec.Game.Weapons;
using FentaTec.Game.World;
using FentaTec.Formats.Animation;

namespace FentaTec.Game.Ai;

/// <summary>
/// The NPC and player soldiers a level carries: rostered bodies, their
/// weapon-in-hand models, and the player body's rendering.
/// </summary>
public interface ISoldierBodies : IDisposable
{
    /// <summary>
    /// One shared empty map backs the default BinocularMarkedOthers, so no allocation is made per
    /// call.
    /// </summary>
    private static readonly IReadOnlyDictionary<object, BinocularMarkerColor> NoneMarked =
        new Dictionary<object, BinocularMarkerColor>();

    /// <summary>
    /// Whether the player body's render copy is drawn; gameplay is
    /// unaffected.
    /// </summary>
    bool PlayerBodyFollowVisible { get; set; }

    /// <summary>Draws the binocular outlines around the flagged bodies.</summary>
    void DrawBinocularOutlines(in Camera3D camera, float radiusPixels);

    /// <summary>
    /// Loads the level's rostered NPCs. <paramref name="terrain"/> is the
    /// level's ground height field; <paramref name="cast"/> is the level
    /// runtime's shared ray cast.
    /// </summary>
    int Load(LoadedMission mission, GameTask levelRoot, IGroundHeightField? terrain = null, WorldRayCast? cast = null);

    /// <summary>
    /// Nearest living body hit by the ray: origin/direction/reach in level
    /// units, out feet/distance in units, zone 0-2 head/chest/legs.
    /// </summary>
    bool TryPick(Vector3d originUnits, Vector3d direction, double reachUnits,
        out string name, out double distanceUnits, out Vector3d feetUnits,
        out int zone);

    /// <summary>
    /// Equips every loaded body with its inventory's weapon in hand.
    /// </summary>
    int Arm(LoadedMission mission, WeaponTypeRegistry roster);

    /// <summary>Observes the camera for the view test.</summary>
    void ObserveView(in Camera3D camera, in Matrix4f projection);

    /// <summary>
    /// Starts a rendered frame at the given tick fraction, smoothed or not.
    /// Call once per rendered frame before any <see cref="Draw"/>.
    /// </summary>
    void BeginFrame(float tickFraction, bool smooth);

    /// <summary>
    /// Draws the rostered bodies. BeginFrame must come first in each rendered frame.
    /// </summary>
    void Draw(in Camera3D camera, in Matrix4f projection);
    /// <summary>Draws the player body render copy, for third person.</summary>
    void DrawPlayerBody(in Camera3D camera, in Matrix4f projection);

    /// <summary>Draws the player body's muzzle flashes, for third person.</summary>
    void DrawMuzzleFlashes(in Camera3D camera, in Matrix4f projection);

    /// <summary>
    /// The player body's hand attachment when it holds a weapon.
    /// </summary>
    BoneAttachment? PlayerBodyHandAttachment();

    /// <summary>
    /// Draws one soldier's outline. Bodies index in spawn order, living
    /// and dead alike.
    /// </summary>
    bool DrawOutline(int index, in Camera3D camera, Bgra32 colour, float radius,
        bool throughWalls);

    /// <summary>Every spawned body, living and dead, for save and load.</summary>
    void Snapshot(List<SoldierSnapshot> into);
    /// <summary>
    /// Loads the player body's render copy at the player's position.
    /// False (no render copy) when the model does not resolve.
    /// </summary>
    bool LoadPlayerBody(LoadedMission mission, string model, BoneAnimationSet animations,
        Vector3d position, float gamma, string? look = null);
    /// <summary>Places the player render copy at the player's feet, facing as given.</summary>
    void StandPlayerBodyAt(Vector3d feetUnits, float facing);
    /// <summary>Hides the player body's render copy.</summary>
    void HidePlayerBody();
    /// <summary>
    /// Builds a preview render copy of <paramref name="model"/>, optionally
    /// holding <paramref name="gun"/>.
    /// </summary>
    void ShowPreviewBody(LoadedMission mission, string model, Vector3d feet,
        float facing, WeaponType? gun = null)
    { }

    /// <summary>Steps the preview body one tick.</summary>
    void TickPreviewBody() { }

    /// <summary>Draws the preview copy alone.</summary>
    void DrawPreviewBody(in Camera3D camera, in Matrix4f projection) { }

    /// <summary>The contact positions to show on the map.</summary>
    IReadOnlyList<Vector3d> MapContacts();

    /// <summary>Logs a summary of the AI's state.</summary>
    void LogAiSummary();

    /// <summary>Each living occupant, built against the current frame's placements.</summary>
    IEnumerable<HumanOccupant> LiveOccupants();

    /// <summary>The binocular frame's enemy boxes.</summary>
    IReadOnlyList<EnemyOverlayBox> BinocularTargets(Camera3D camera, float horizontalTangent,
        int screenWidth, int screenHeight, int tick, float maxDetectionMetres,
        int simulationTick);

    /// <summary>
    /// The binocular detection text for the living target under the
    /// crosshair. False where the trace misses a living body.
    /// </summary>
    bool TryDetectionInfo(Vector3d originUnits, Vector3d direction,
        double reachUnits, Vector3d enemyEyeUnits, out string info);

    /// <summary>The level a spawned body is built against; null keeps the active level.</summary>
    Func<int, LoadedMission?>? BorrowLevel { get => null; set { } }
    /// <summary>
    /// By default this reads null and ignores writes, so setting it has no effect unless an
    /// implementation overrides it.
    /// </summary>
    IPlacementVisibility? Visibility { get => null; set { } }
    /// <summary>
    /// By default this adds nothing to the list.
    /// </summary>
    void CollectBoneMarks(Vector3d eye, double range, bool capsules,
        List<BoneDebugMark> into)
    { }
    /// <summary>Draws the bodies' ground shadows.</summary>
    void DrawGroundShadows(in Camera3D camera, in Matrix4f projection) { }
    /// <summary>The binocular frame's markers by body; empty by default.</summary>
    IReadOnlyDictionary<object, BinocularMarkerColor> BinocularMarkedOthers =>
        NoneMarked;
    /// <summary>Draws every shot's bullet path as a camera-facing line.</summary>
    void DrawGunShotTracers(in Camera3D camera, in Matrix4f projection,
        int renderHeight, bool retailLine) { }
    /// <summary>The bodies' name tags; empty by default.</summary>
    IReadOnlyList<WorldNameTag> NameTags() => [];
    /// <summary>The revive markers; empty by default.</summary>
    IReadOnlyList<ReviveMarker> ReviveMarkers() => [];
}
